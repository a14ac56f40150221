/*
 * xUnit tests drive the updater's parts against a local Python server from StubServer: the version
 * lookup, the download with its progress, cancel-and-resume through update.zip.tmp and
 * update.zip.etag, the folder cleanup, and a whole run of Updater.exe under mono. Tests change
 * Environment.CurrentDirectory, Settings.Default, Program.ZipFile and the certificate callback,
 * all shared by the process, so parallel runs are off for the assembly. xUnit builds a new
 * JobTests for each test, so the progress and labels lists start empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Updater.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Filled by Worker's handlers; a finished download reaches 1000, the progress bar's
        /// Maximum.
        /// </summary>
        private readonly List<int> progress = new List<int>();
        private readonly List<string> labels = new List<string>();

        /// <summary>
        /// Each event carries its value as sender, an int for progress and a string for the label.
        /// </summary>
        private ThreadMethod Worker(bool cancel)
        {
            ThreadMethod worker = new ThreadMethod { IsCancel = cancel };
            worker.threadUpdateProgress += (sender, e) => progress.Add((int)sender);
            worker.threadSetLabelTextEvent += (sender, e) => labels.Add((string)sender);
            return worker;
        }

        /// <summary>
        /// Seed 1 gives the same 100000 bytes every run; the new empty current folder means
        /// Names(".") sees only what the download leaves.
        /// </summary>
        private static byte[] ServePackage(StubServer server)
        {
            byte[] package = new byte[100000];
            new Random(1).NextBytes(package);
            File.WriteAllBytes(Path.Combine(server.Folder, "update.zip"), package);
            Environment.CurrentDirectory = StubServer.NewFolder();
            return package;
        }

        private static IEnumerable<string> Names(string folder) => Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n);

        [Fact]
        public void VersionCheckReadsTheServersAnswerOrGivesNull()
        {
            using (StubServer server = new StubServer())
            {
                server.ServeVersion();
                File.WriteAllText(Path.Combine(server.Folder, "page.html"), "<html>no update</html>");
                Settings.Default["VersionURL"] = server.Url("version.json");
                LitJson.JsonData info = Common.GetAppVersion();
                Assert.Equal("0", info["retCode"].ToString());
                Assert.Equal(server.Url("update.zip"), info["url"].ToString());

                // An HTML page downloads but fails to parse, and a port just freed by FreePort has
                // no listener, so both lookups give null.
                Settings.Default["VersionURL"] = server.Url("page.html");
                Assert.Null(Common.GetAppVersion());
                Settings.Default["VersionURL"] = "http://127.0.0.1:" + StubServer.FreePort() + "/version.json";
                Assert.Null(Common.GetAppVersion());
            }
        }

        [Fact]
        public void DownloadSavesThePackageWithProgress()
        {
            using (StubServer server = new StubServer())
            {
                byte[] package = ServePackage(server);
                Assert.True(Worker(false).DownloadFilePackage(server.Url("update.zip")));
                Assert.Equal(package, File.ReadAllBytes("update.zip"));
                // A finished download leaves no .tmp or .etag file behind.
                Assert.Equal(new[] { "update.zip" }, Names("."));
                Assert.Equal(1000, progress.Max());
                Assert.Contains(Resources.Down, labels);
            }

            // Over HTTPS too, from a server that takes TLS 1.2 and newer alone.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            using (StubServer server = new StubServer(true))
            {
                byte[] package = ServePackage(server);
                // The 30-second wait makes a stalled TLS handshake fail the test instead of
                // hanging it.
                Task<bool> download = Task.Run(() => Worker(false).DownloadFilePackage(server.Url("update.zip")));
                Assert.True(download.Wait(30000) && download.Result);
                Assert.Equal(package, File.ReadAllBytes("update.zip"));
            }
        }

        [Fact]
        public void CancelKeepsThePartThatTheNextRunResumes()
        {
            using (StubServer server = new StubServer())
            {
                byte[] package = ServePackage(server);
                string url = server.Url("update.zip");
                // With IsCancel already true the download returns false yet keeps the partial file
                // and the server's ETag.
                Assert.False(Worker(true).DownloadFilePackage(url));
                Assert.True(File.Exists("update.zip.tmp"));
                string eTag = File.ReadAllText("update.zip.etag");

                // A changed ETag starts over, and the new one is kept for the next run.
                File.WriteAllText("update.zip.etag", "\"changed\"");
                // 1000 bytes under a wrong ETag must be thrown away: the part drops to length 0
                // and the server's ETag is written back.
                File.WriteAllBytes("update.zip.tmp", new byte[1000]);
                Assert.False(Worker(true).DownloadFilePackage(url));
                Assert.Equal(0, new FileInfo("update.zip.tmp").Length);
                Assert.Equal(eTag, File.ReadAllText("update.zip.etag"));

                // Now the first 1000 true bytes with the matching ETag: only the rest is fetched,
                // 100000 - 1000 = 99000 bytes, and the joined file equals the package.
                File.WriteAllBytes("update.zip.tmp", package.Take(1000).ToArray());
                ThreadMethod worker = Worker(false);
                Assert.True(worker.DownloadFilePackage(url));
                Assert.Equal(package.Length - 1000, worker.downloaded);
                Assert.Equal(package, File.ReadAllBytes("update.zip"));
                Assert.Equal(new[] { "update.zip" }, Names("."));

                // A server that ignores the range sends the whole package, which replaces the part.
                HttpListener listener = new HttpListener();
                string prefix = $"http://127.0.0.1:{StubServer.FreePort()}/";
                listener.Prefixes.Add(prefix);
                listener.Start();
                // Answers every request with status 200, the full body and the same ETag, whatever
                // Range was asked; Close makes GetContext throw and ends the loop.
                Task.Run(() =>
                {
                    while (listener.IsListening)
                    {
                        try
                        {
                            HttpListenerContext context = listener.GetContext();
                            context.Response.AddHeader("ETag", eTag);
                            context.Response.Close(package, false);
                        }
                        catch (Exception) { }
                    }
                });
                File.WriteAllBytes("update.zip.tmp", package.Take(1000).ToArray());
                File.WriteAllText("update.zip.etag", eTag);
                // The whole body must replace the 1000-byte part, or the file would be 101000
                // bytes.
                Assert.True(Worker(false).DownloadFilePackage(prefix + "update.zip"));
                listener.Close();
                Assert.Equal(package, File.ReadAllBytes("update.zip"));
            }
        }

        [Fact]
        public void DeleteFolderKeepsTheUpdaterAndThePackage()
        {
            string folder = StubServer.NewFolder();
            // DeleteFolder also spares the file named by Program.ZipFile, so the test sets it.
            Program.ZipFile = "update.zip";
            List<string> kept = Common.ignoreList.Concat(new[] { "update.zip" }).ToList();
            foreach (string name in kept.Concat(new[] { "old.txt", "sub/deeper/old.txt" }))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name)));
                File.WriteAllText(Path.Combine(folder, name), name);
            }
            Common.DeleteFolder(folder);
            Assert.Equal(kept.OrderBy(n => n), Names(folder));
        }

        [Fact]
        public void UpdaterClosesInstallsAndStartsTheMainProgram()
        {
            using (StubServer server = new StubServer())
            {
                // app, the install folder, sits inside top, so a file escaping app through ../
                // would show up in top.
                string top = StubServer.NewFolder(), app = Path.Combine(top, "app"), mainApp = Path.Combine(top, "MainApp.exe");
                Process.Start(new ProcessStartInfo("cc", $"-o \"{mainApp}\" \"{StubServer.Top}/stubs/MainApp.c\"") { UseShellExecute = false }).WaitForExit();
                Directory.CreateDirectory(Path.Combine(app, "oldsub"));
                File.WriteAllText(Path.Combine(app, "old.txt"), "old");
                File.Copy(mainApp, Path.Combine(app, "MainApp.exe"));
                foreach (string name in Common.ignoreList)
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(app, name));
                string config = Path.Combine(app, "Updater.exe.config");
                File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:8080/", server.Url("")));
                // Bytes of the updater's own files before the run, to show the package's
                // Updater.exe.config does not overwrite them.
                byte[][] own = Common.ignoreList.Select(name => File.ReadAllBytes(Path.Combine(app, name))).ToArray();

                using (ZipArchive zip = new ZipArchive(File.Create(Path.Combine(server.Folder, "update.zip")), ZipArchiveMode.Create))
                {
                    foreach (string name in new[] { "MainApp.exe", "sub/new.txt", "Updater.exe.config", "../outside.txt" })
                    {
                        ZipArchiveEntry entry = zip.CreateEntry(name);
                        // The ZipStorer ExtractFile here computes (attr >> 16) & 0xFFF = 0x1ED,
                        // nonzero, and on Unix passes it to chmod, so the extracted MainApp.exe
                        // can run.
                        entry.ExternalAttributes = 0x1ED << 16;
                        using (Stream stream = entry.Open())
                        {
                            byte[] data = name == "MainApp.exe" ? File.ReadAllBytes(mainApp) : new byte[] { 1, 2, 3 };
                            stream.Write(data, 0, data.Length);
                        }
                    }
                }
                server.ServeVersion();

                // A running old copy, which the test expects to have exited once the updater is
                // done.
                Process old = Process.Start(new ProcessStartInfo(Path.Combine(app, "MainApp.exe")) { UseShellExecute = false });
                Process updater = Process.Start(new ProcessStartInfo("mono", "Updater.exe") { UseShellExecute = false, WorkingDirectory = app });
                // A hung updater is killed after 60 seconds so the test ends, then fails on ended.
                bool ended = updater.WaitForExit(60000);
                if (!ended) updater.Kill();
                // Any match besides the old copy was started by the updater; all are killed before
                // asserting, and exactly one is expected.
                Process[] started = Process.GetProcesses().Where(p => p.ProcessName.Contains(Resources.Dtx2020Process) && p.Id != old.Id).ToArray();
                foreach (Process p in started) p.Kill();

                Assert.True(ended);
                Assert.True(old.HasExited);
                Assert.Single(started);
                // old.txt, oldsub and the package are gone; only the new MainApp.exe, sub and the
                // updater's own files remain.
                Assert.Equal(new[] { "MainApp.exe", "sub" }.Concat(Common.ignoreList).OrderBy(n => n), Names(app));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(app, "sub", "new.txt")));
                Assert.Equal(own, Common.ignoreList.Select(name => File.ReadAllBytes(Path.Combine(app, name))));
                Assert.False(File.Exists(Path.Combine(top, "outside.txt")));
            }
        }
    }
}
