/*
 * Shared updater helpers: one fetches the version file named by Settings.Default.VersionURL as
 * UTF-8 and parses it as JSON, one empties the install folder while sparing the updater's own
 * files and the downloaded package, and one launches a program.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Updater.Properties;

namespace Updater
{
    public static class Common
    {
        public static List<string> ignoreList = new List<string> { "Updater.exe", "Updater.exe.config", "LitJSON.dll" };

        public static LitJson.JsonData GetAppVersion()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    return LitJson.JsonMapper.ToObject(client.DownloadString(Settings.Default.VersionURL));
                }
            }
            catch
            {
                // Any failure, such as an unreachable server or a reply that is not JSON, gives
                // null.
                return null;
            }
        }

        public static void DeleteFolder(string dir)
        {
            foreach (string file in Directory.GetFiles(dir))
            {
                string name = Path.GetFileName(file);
                if (!ignoreList.Contains(name) && name != Program.ZipFile) File.Delete(file);
            }
            // Subfolders go whole, even if they hold names on the ignore list.
            foreach (string folder in Directory.GetDirectories(dir))
            {
                Directory.Delete(folder, true);
            }
        }

        public static void StartDtx2020EXE(string path)
        {
            Process.Start(path);
        }
    }
}
