using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using PriteTra.Update.Client;
using Xunit;

// Configuration is static: tests that load it must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateLauncher.Tests
{
    public static class Support
    {
        static Support()
        {
            Protect_System.StringTable.LoadStrings();
        }

        /// <summary>
        /// A new folder with an empty application folder "app" in it.
        /// </summary>
        public static string NewRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "updatelauncher-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "app"));
            return root;
        }

        /// <summary>
        /// Runs this exe's updater section through Configuration.Create, as the program loads it,
        /// with the application folder and the cache in root, the keys given replaced and the
        /// extra elements added.
        /// </summary>
        public static void LoadSettings(string root, string extra = "", params string[] keyValues)
        {
            XmlDocument document = new XmlDocument();
            document.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            XmlElement section = (XmlElement)document.SelectSingleNode("/configuration/updater");
            List<string> values = new List<string> { "ExecutablePath", Path.Combine(root, "app"), "ScriptsPath", Path.Combine(root, "cache") };
            values.AddRange(keyValues);
            for (int i = 0; i < values.Count; i += 2)
            {
                XmlElement item = (XmlElement)section.SelectSingleNode("add[@key='" + values[i] + "']") ?? (XmlElement)section.AppendChild(document.CreateElement("add"));
                item.SetAttribute("key", values[i]);
                item.SetAttribute("value", values[i + 1]);
            }
            section.InnerXml += extra;
            new Configuration().Create(null, null, section);
        }

        public static string Cache(string name)
        {
            return Path.Combine(Configuration.GetCacheFolder(), name);
        }

        public static string App(string name)
        {
            return Path.Combine(Configuration.GetUpdateFolder(), name);
        }

        /// <summary>
        /// Writes a zip of the named texts, stored uncompressed so that its size is known.
        /// </summary>
        public static void Zip(string path, params string[] namesAndTexts)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(path)))
            {
                zip.SetLevel(0);
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(namesAndTexts[i]));
                    byte[] data = Encoding.UTF8.GetBytes(namesAndTexts[i + 1]);
                    zip.Write(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Writes the patch document into the cache and loads it, as RunUpdate does.
        /// </summary>
        public static RemoteUpdating.RemoteUpdateSource LoadPatches(string patches)
        {
            File.WriteAllText(Cache("patch.xml"), "<patches>" + patches + "</patches>");
            RemoteUpdating.RemoteUpdateSource source = new RemoteUpdating.RemoteUpdateSource();
            Assert.True(source.LoadDocument());
            return source;
        }

        public static string Run(string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }
    }

    /// <summary>
    /// A stand-in started on a free localhost port: "program script port argument".
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly int Port;
        private readonly Process _process;

        public StandIn(string program, string script, string argument)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _process = Process.Start(new ProcessStartInfo(program, script + " " + Port + " \"" + argument + "\"") { UseShellExecute = false });
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) return;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// The progress form, with its messages and status texts recorded instead of shown.
    /// </summary>
    public class TestForm : UpdateProgressForm
    {
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Statuses = new List<string>();
        public Action<string> OnError;

        public TestForm(params string[] args) : base(Configuration.GetProductName(), args) { }

        public string Product => ProductName;

        protected override void ShowError(string message)
        {
            Errors.Add(message);
            OnError?.Invoke(message);
        }

        protected override void SetStatusText(string text)
        {
            Statuses.Add(text);
        }

        /// <summary>
        /// Runs the update on a worker thread, as OnFormLoad does, and waits for it.
        /// </summary>
        public void RunOnWorker()
        {
            Thread worker = new Thread(RunUpdate);
            worker.Start();
            Assert.True(worker.Join(60000));
        }
    }
}
