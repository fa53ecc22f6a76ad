using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using PriteTra.Update.Client;
using RemoteUpdating;
using ResourceMessages;
using StatusModels;
using Xunit;

namespace UpdateLauncher.Tests
{
    public class DownloadTests : IDisposable
    {
        private readonly string _package;
        private readonly StandIn _service;

        public DownloadTests()
        {
            string root = Support.NewRoot();
            _package = Path.Combine(root, "packages", "Product", "2.0.zip");
            Support.Zip(_package, "patch.xml", "<patches />", "data.txt", new string('x', 5000));
            _service = new StandIn("mono", "UpdateService.exe", Path.Combine(root, "packages"));
            Support.LoadSettings(root, "", "TemporalPath", "tcp://localhost:" + _service.Port + "/UpdateService.rem");
        }

        public void Dispose()
        {
            _service.Dispose();
        }

        [Fact]
        public void FetchSavesTheStatusDownloadsInChunksAndUnzipsIntoTheCache()
        {
            RemoteUpdateSource source = new RemoteUpdateSource("Product", new Version(1, 0));
            int size = 0;
            List<int> positions = new List<int>();
            bool statusSaved = true;
            // The position callback checks for status.xml on every call, so statusSaved stays true
            // only if the status is written before the first position is reported.
            Assert.True(source.FetchUpdate(s => size = s, p => { positions.Add(p); statusSaved &= File.Exists(Support.Cache("status.xml")); }));
            Assert.Equal(new FileInfo(_package).Length, size);
            // Positions start at 0, step by 1024 and end with the size: for a size of 5300 the
            // expected list is 0, 1024, 2048, 3072, 4096, 5120, 5300.
            Assert.Equal(Enumerable.Range(0, size / 1024 + 1).Select(i => i * 1024).Concat(new[] { size }), positions);
            Assert.True(statusSaved);
            Assert.Equal(new string('x', 5000), File.ReadAllText(Support.Cache("data.txt")));
            Assert.False(File.Exists(Support.Cache("status.xml")) || File.Exists(Support.Cache("update.dat")));
        }

        [Fact]
        public void NoNewerPackageShowsTheNoUpdateTextAndTheMessageUnlessSilent()
        {
            // With 2.0 in version.txt, the served 2.0 package is not newer, so both runs end on
            // the no-update text, and only the run without /silent also shows it as a message.
            File.WriteAllText(Support.App("version.txt"), "2.0");
            TestForm form = new TestForm();
            form.RunOnWorker();
            Assert.Equal(LocalizedText.NoUpdateText(), form.Statuses.Last());
            Assert.Equal(new[] { LocalizedText.NoUpdateText() }, form.Errors);

            TestForm silent = new TestForm("/silent");
            silent.RunOnWorker();
            Assert.Equal(LocalizedText.NoUpdateText(), silent.Statuses.Last());
            Assert.Empty(silent.Errors);
        }

        [Fact]
        public void ResumeCompletesASavedDownloadThatTheServiceVerifies()
        {
            byte[] package = File.ReadAllBytes(_package);
            using (FileStream status = File.Create(Support.Cache("status.xml")))
                new XmlSerializer(typeof(UpdateStatus)).Serialize(status, new UpdateStatus("Product/2.0", package.Length));
            // A status naming Product/2.0 plus the first 3000 package bytes in update.dat make a
            // half-finished download for LoadSavedManifest to find.
            File.WriteAllBytes(Support.Cache("update.dat"), package.Take(3000).ToArray());

            RemoteUpdateSource source = new RemoteUpdateSource("Product", new Version(1, 0));
            UpdateStatus saved = source.LoadSavedManifest();
            Assert.True(source.Verify(saved));
            Assert.False(source.Verify(new UpdateStatus("Product/9.0", 1)));
            List<int> positions = new List<int>();
            source.DownloadPackage(saved, Configuration.GetCacheFolder(), s => { }, positions.Add);
            // The download resumes at the 3000 bytes already saved, so positions run 3000, 4024,
            // 5048 and then the full length.
            Assert.Equal(new[] { 3000, 4024, 5048, package.Length }, positions);
            Assert.Equal(new string('x', 5000), File.ReadAllText(Support.Cache("data.txt")));
            Assert.Null(source.LoadSavedManifest());

            // Empty files are enough for DeleteTempFiles to have something to remove.
            File.WriteAllText(Support.Cache("status.xml"), "");
            File.WriteAllText(Support.Cache("update.dat"), "");
            source.DeleteTempFiles();
            Assert.False(File.Exists(Support.Cache("status.xml")) || File.Exists(Support.Cache("update.dat")));
        }
    }
}
