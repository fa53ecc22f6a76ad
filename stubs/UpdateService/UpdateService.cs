// Stand-in for the update service, a server these machines lack: a .NET Remoting TCP server
// that publishes IRemoteUpdateService as "UpdateService.rem" and serves the zip packages in a
// folder, one file a product and version: <folder>/<product>/<version>.zip.
// Usage: mono UpdateService.exe <port> <folder>
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using RaldaVia.Update.Common;

namespace UpdateServiceStub
{
    public class UpdateService : MarshalByRefObject, IRemoteUpdateService
    {
        private static string _folder;

        public static void Main(string[] args)
        {
            _folder = Path.GetFullPath(args[1]);
            ChannelServices.RegisterChannel(new TcpChannel(int.Parse(args[0])), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(UpdateService), "UpdateService.rem", WellKnownObjectMode.Singleton);
            Console.WriteLine("Update service stand-in on port {0}, serving {1}", args[0], _folder);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Gives the newest package above the version; its id is "product/version file name".
        /// </summary>
        public void GetUpdateInfo(string productName, Version version, out int updateSize, out string updateId)
        {
            updateSize = 0;
            updateId = null;
            string folder = Path.Combine(_folder, productName);
            if (!Directory.Exists(folder)) return;
            Version newest = version;
            foreach (string file in Directory.GetFiles(folder, "*.zip"))
            {
                Version candidate;
                if (Version.TryParse(Path.GetFileNameWithoutExtension(file), out candidate) && candidate > newest)
                {
                    newest = candidate;
                    updateId = productName + "/" + Path.GetFileNameWithoutExtension(file);
                    updateSize = (int)new FileInfo(file).Length;
                }
            }
        }

        public byte[] ReadUpdateData(string updateId, int start, int length)
        {
            using (FileStream stream = File.OpenRead(PackagePath(updateId)))
            {
                byte[] buffer = new byte[Math.Max(0, Math.Min(length, stream.Length - start))];
                stream.Position = start;
                int read = 0;
                while (read < buffer.Length) read += stream.Read(buffer, read, buffer.Length - read);
                return buffer;
            }
        }

        public bool VerifyUpdate(string updateId)
        {
            return File.Exists(PackagePath(updateId));
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        private static string PackagePath(string updateId)
        {
            return Path.Combine(_folder, updateId + ".zip");
        }
    }
}
