using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Updater.Tests
{
    // Runs stubs/update_server.py on 127.0.0.1 with a free port, serving a new empty folder.
    public sealed class StubServer : IDisposable
    {
        public static readonly string Top = FindTop(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string Folder = NewFolder();
        public readonly int Port = FreePort();
        private readonly Process process;

        private readonly string scheme = "http";

        // With https, the server answers over TLS with a new self-signed certificate.
        public StubServer(bool https = false)
        {
            string arguments = $"\"{Top}/stubs/update_server.py\" \"{Folder}\" {Port}";
            if (https)
            {
                scheme = "https";
                string keys = NewFolder();
                // -nodes leaves the key unencrypted so the server loads it without a passphrase;
                // the wait makes both files exist before python3 starts.
                Process.Start(new ProcessStartInfo("openssl", $"req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -out \"{keys}/cert.pem\" -keyout \"{keys}/key.pem\"") { UseShellExecute = false }).WaitForExit();
                arguments += $" \"{keys}/cert.pem\" \"{keys}/key.pem\"";
            }
            process = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false });
            // Up to 100 tries 100 ms apart, about 10 seconds; if the server never answers, the
            // constructor still returns and later requests fail.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", Port).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public string Url(string name) => $"{scheme}://127.0.0.1:{Port}/{name}";

        public void ServeVersion() => File.WriteAllText(Path.Combine(Folder, "version.json"), "{\"retCode\":\"0\",\"url\":\"" + Url("update.zip") + "\"}");

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released for the
            // caller to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "updater-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Walks up from the build output to the first folder holding stubs; TrimEnd('/') makes
        /// GetDirectoryName drop a whole level rather than just a trailing slash.
        /// </summary>
        private static string FindTop(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindTop(Path.GetDirectoryName(dir.TrimEnd('/')));
    }
}
