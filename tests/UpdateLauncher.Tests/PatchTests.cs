using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using ResourceMessages;
using UpdateContracts;
using UpdateErrors;
using Xunit;

namespace UpdateLauncher.Tests
{
    /// <summary>
    /// A handler named by a provider element: it records what it is asked to do.
    /// </summary>
    public class RecordingHandler : IXmlUpdater
    {
        /// <summary>
        /// Static, so it outlives each handler instance the updater creates; tests that read it
        /// clear it first, and tests run one at a time.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();

        public void UpdateNode(string updateFolder, string backupFolder, XmlElement node)
        {
            // The update folder is recorded so a test can check which folder the handler was
            // given.
            Calls.Add("update " + node.GetAttribute("name") + " in " + updateFolder);
        }

        public void InsertNode(string updateFolder, string backupFolder, XmlElement node)
        {
            Calls.Add("revert " + node.GetAttribute("name"));
        }
    }

    public class PatchTests
    {
        private readonly string _root = Support.NewRoot();

        public PatchTests()
        {
            // The provider element maps the component type "custom" to RecordingHandler for every
            // test in this class.
            Support.LoadSettings(_root, "<provider name=\"custom\" type=\"UpdateLauncher.Tests.RecordingHandler, UpdateLauncher.Tests\" />");
            File.WriteAllText(Support.App("a.txt"), "old");
            File.WriteAllText(Support.App("gone.txt"), "bye");
            // The cache copy of a.txt is the new content; the app copies of a.txt and gone.txt are
            // what backups must preserve.
            File.WriteAllText(Support.Cache("a.txt"), "new");
        }

        private const string ReplaceAndDelete = "<component type=\"replace\" name=\"a.txt\" /><component type=\"delete\" name=\"gone.txt\" />";

        [Fact]
        public void ReplaceAndDeleteKeepBackups()
        {
            // The third component replaces a.txt again with files="b.txt", and per the asserts
            // this writes the cached content to b.txt in the app folder as well.
            Support.LoadPatches("<patch name=\"update\">" + ReplaceAndDelete + "<component type=\"replace\" name=\"a.txt\" files=\"b.txt\" /></patch>").ApplyPatches("update");
            Assert.Equal("new", File.ReadAllText(Support.App("a.txt")));
            Assert.Equal("new", File.ReadAllText(Support.App("b.txt")));
            Assert.False(File.Exists(Support.App("gone.txt")));
            // The backup keeps "old" even though a.txt is touched twice, since the later component
            // targets b.txt.
            Assert.Equal("old", File.ReadAllText(Support.Cache("backup/a.txt")));
            Assert.Equal("bye", File.ReadAllText(Support.Cache("backup/gone.txt")));
        }

        [Fact]
        public void XmlPatcherUpdatesInsertsAndDeletes()
        {
            const string original = "<settings><item key=\"a\" value=\"1\" /><item key=\"b\" value=\"1\" /><list /><gone /></settings>";
            File.WriteAllText(Support.App("settings.xml"), original);
            Support.LoadPatches("<patch name=\"update\">"
                + "<component type=\"xml\" file=\"settings.xml\" xpath=\"/settings/item[@key='a']/@value\" action=\"UpdateAttribute\" value=\"2\" />"
                + "<component type=\"xml\" file=\"settings.xml\" xpath=\"/settings/list\" action=\"InsertElement\"><entry id=\"1\" /><entry id=\"2\" /></component>"
                + "<component type=\"xml\" file=\"settings.xml\" xpath=\"/settings/gone\" action=\"DeleteNode\" /></patch>").ApplyPatches("update");
            XmlDocument patched = new XmlDocument();
            patched.Load(Support.App("settings.xml"));
            // Only item a gets value 2, both entry children of the component are appended inside
            // list, and the gone element is removed.
            Assert.Equal("<settings><item key=\"a\" value=\"2\" /><item key=\"b\" value=\"1\" /><list><entry id=\"1\" /><entry id=\"2\" /></list></settings>", patched.DocumentElement.OuterXml);
            // The backup holds the file exactly as it was before any of the three components ran.
            Assert.Equal(original, File.ReadAllText(Support.Cache("backup/settings.xml")));
        }

        [Fact]
        public void ProviderElementsAddHandlersAndBadSettingsAreRefused()
        {
            RecordingHandler.Calls.Clear();
            Support.LoadPatches("<patch name=\"update\"><component type=\"custom\" name=\"c1\" /></patch>").ApplyPatches("update");
            // The custom handler receives the app folder from ExecutablePath as its update folder.
            Assert.Equal(new[] { "update c1 in " + Path.Combine(_root, "app") }, RecordingHandler.Calls);

            const string unknown = "Nowhere.Handler, Nowhere";
            // Loading fails at once for a provider type that cannot be found, and the message
            // names the type string.
            Exception error = Assert.Throws<ConfigurationErrorsException>(() => Support.LoadSettings(_root, "<provider name=\"x\" type=\"" + unknown + "\" />"));
            Assert.Equal(string.Format(LocalizedText.ProviderNotFoundText(), unknown), error.Message);
            // The ExecutablePath pair is overwritten rather than added, because LoadSettings
            // reuses an existing add element with that key, so the missing folder replaces
            // root/app and is refused.
            error = Assert.Throws<ConfigurationErrorsException>(() => Support.LoadSettings(_root, "", "ExecutablePath", Path.Combine(_root, "missing")));
            Assert.Equal(LocalizedText.ExecutablePathInvalidText(), error.Message);
        }

        [Fact]
        public void FailingComponentRollsBackWhatWasAppliedAndRevertPatchesUndoesAPatch()
        {
            RecordingHandler.Calls.Clear();
            Updating.UpdateSource source = Support.LoadPatches("<patch name=\"bad\"><component type=\"custom\" name=\"c1\" />" + ReplaceAndDelete + "<component type=\"nosuch\" name=\"c4\" /></patch>"
                + "<patch name=\"update\">" + ReplaceAndDelete + "</patch>");
            // The error for c4 names its type first and then its name, as PatchNotFoundText is
            // formatted with "nosuch" and "c4".
            UpdateException error = Assert.Throws<UpdateException>(() => source.ApplyPatches("bad"));
            Assert.Equal(string.Format(LocalizedText.PatchNotFoundText(), "nosuch", "c4"), error.Message);
            // Components applied before the failing one are undone: the custom c1 is reverted and
            // the replace and delete are restored from backup.
            Assert.Equal("revert c1", RecordingHandler.Calls.Last());
            Assert.Equal("old", File.ReadAllText(Support.App("a.txt")));
            Assert.Equal("bye", File.ReadAllText(Support.App("gone.txt")));

            source.ApplyPatches("update");
            // Reverting "bad" after "update" restores gone.txt, since both patches delete it and
            // the backup holds its old content.
            source.RevertPatches("bad");
            Assert.Equal("bye", File.ReadAllText(Support.App("gone.txt")));
            File.Delete(Support.App("gone.txt"));
            // With gone.txt deleted again, reverting "update" brings back both files from the
            // backup.
            source.RevertPatches("update");
            Assert.Equal("old", File.ReadAllText(Support.App("a.txt")));
            Assert.Equal("bye", File.ReadAllText(Support.App("gone.txt")));
        }
    }

    public class FinishTests : IDisposable
    {
        private readonly string _root = Support.NewRoot();
        private readonly StandIn _service;

        public FinishTests()
        {
            _service = new StandIn("mono", "UpdateService.exe", Path.Combine(_root, "packages"));
            // The script appends its working folder to ran.txt, so the test can see that the
            // product was started and from where.
            File.WriteAllText(Path.Combine(_root, "app", "product.sh"), "#!/bin/sh\npwd >> ran.txt\n");
            Support.Run("chmod", "+x " + Path.Combine(_root, "app", "product.sh"));
            LoadSettings();
        }

        private void LoadSettings()
        {
            // BackupPath is given the script's name; per the asserts below, this is what gets
            // started after the update.
            Support.LoadSettings(_root, "", "TemporalPath", "tcp://localhost:" + _service.Port + "/UpdateService.rem", "BackupPath", "product.sh");
        }

        public void Dispose()
        {
            _service.Dispose();
        }

        private void Serve(string version, string patches)
        {
            // Each package holds the patch document and an a.txt whose text names the version, so
            // a test can tell which package was applied.
            Support.Zip(Path.Combine(_root, "packages", "Product", version + ".zip"), "patch.xml", "<patches>" + patches + "</patches>", "a.txt", "new " + version);
        }

        [Fact]
        public void UpdateClearsTheCacheUnlessKeptRelaunchesTheProductAndCloses()
        {
            Serve("2.0", "<patch name=\"update\"><component type=\"replace\" name=\"a.txt\" /></patch>");
            TestForm form = new TestForm("/silent");
            // Application.Run drives the whole form lifetime, so the join only ends if the form
            // closes itself after the update.
            Thread ui = new Thread(() => Application.Run(form));
            ui.Start();
            Assert.True(ui.Join(60000));
            Assert.Empty(form.Errors);
            Assert.Equal("new 2.0", File.ReadAllText(Support.App("a.txt")));
            // Without a patch named "keep", the whole cache folder is removed.
            Assert.False(Directory.Exists(Path.Combine(_root, "cache")));
            // Polls for up to 10 seconds, 100 tries of 100 ms, since the script runs in its own
            // process.
            for (int i = 0; i < 100 && !File.Exists(Support.App("ran.txt")); i++) Thread.Sleep(100);
            Assert.Equal(Path.Combine(_root, "app"), File.ReadAllText(Support.App("ran.txt")).Trim());
            // Acquiring the mutex named after the product shows it is free once the update has
            // finished.
            Mutex mutex = new Mutex(false, "Product");
            Assert.True(mutex.WaitOne(10000));
            mutex.ReleaseMutex();

            // The patch named "keep" in the new document makes the update leave the cache in
            // place, so patch.xml remains.
            Serve("3.0", "<patch name=\"update\"><component type=\"replace\" name=\"a.txt\" /></patch><patch name=\"keep\" />");
            LoadSettings();
            TestForm kept = new TestForm();
            kept.RunOnWorker();
            Assert.Empty(kept.Errors);
            Assert.Equal("new 3.0", File.ReadAllText(Support.App("a.txt")));
            Assert.True(File.Exists(Support.Cache("patch.xml")));
        }

        [Fact]
        public void FailedPatchIsShownAndUndone()
        {
            File.WriteAllText(Support.App("a.txt"), "old");
            Serve("2.0", "<patch name=\"update\"><component type=\"replace\" name=\"a.txt\" /><component type=\"nosuch\" name=\"c2\" /></patch>");
            TestForm form = new TestForm();
            form.RunOnWorker();
            Assert.Equal("old", File.ReadAllText(Support.App("a.txt")));
            // The message embeds the exception's ToString, type name, colon and message followed
            // by the stack trace, so only its start is compared.
            string error = "UpdateErrors.UpdateException: " + string.Format(LocalizedText.PatchNotFoundText(), "nosuch", "c2");
            Assert.StartsWith(string.Format(LocalizedText.UpdateFailedText(), error), form.Errors.Single());
        }

        [Fact]
        public void UpdateWaitsWhileTheProductHoldsItsMutex()
        {
            Serve("2.0", "<patch name=\"update\"><component type=\"replace\" name=\"a.txt\" /></patch>");
            ManualResetEvent held = new ManualResetEvent(false), release = new ManualResetEvent(false);
            Thread product = new Thread(() =>
            {
                Mutex mutex = new Mutex(false, "Product");
                // An AbandonedMutexException still hands ownership of the mutex to this thread.
                try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
                held.Set();
                release.WaitOne();
                mutex.ReleaseMutex();
            });
            product.Start();
            held.WaitOne();
            // ReleaseMutex must run on the thread that owns the mutex, so the error callback only
            // signals release and the product thread frees it.
            TestForm form = new TestForm { OnError = message => release.Set() };
            form.RunOnWorker();
            Assert.Equal(new[] { string.Format(LocalizedText.CloseProductText(), "Product") }, form.Errors);
            // The statuses show the launcher pausing on the held mutex between downloading and
            // applying.
            Assert.Equal(new[] { LocalizedText.DownloadingText(), LocalizedText.WaitingForProductText(), LocalizedText.ApplyingText() }, form.Statuses);
            Assert.Equal("new 2.0", File.ReadAllText(Support.App("a.txt")));
        }
    }
}
