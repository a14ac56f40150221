/*
 * Runs the updater. It fetches version info through Common.GetAppVersion and stops unless retCode
 * is "0". It then starts a ThreadMethod worker and shows Form1 on the main thread. The worker
 * raises events that are handled here; the handlers move label and progress changes onto the form
 * with Invoke, and the unzip handler extracts the downloaded archive into currentDirectory and
 * then ends the process. Closing the form sets the worker's IsCancel flag.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Updater.Properties;

namespace Updater
{
    internal static class Program
    {
        /// <summary>
        /// Captured once at startup. ZipFile is a relative name written under the working
        /// directory, so ThreadUnzip finds the archive by combining it with this value.
        /// </summary>
        public static string currentDirectory = Environment.CurrentDirectory;
        private static ThreadMethod threadMethod = null;
        private static Thread m_Thread = null;
        private static Form1 m_Form = new Form1();

        public static LitJson.JsonData NetVersionInfo = null;
        public static string ZipURL = "";
        public static string ZipFile = "";

        [STAThread]
        private static void Main()
        {
            NetVersionInfo = Common.GetAppVersion();

            // A null result or any retCode other than "0" ends the program before the worker
            // starts or the form is shown.
            if (NetVersionInfo == null || NetVersionInfo["retCode"].ToString() != "0")
            {
                MessageBox.Show(Resources.UT2020DL, Resources.TitleBox);
                return;
            }

            ZipURL = NetVersionInfo["url"].ToString();

            threadMethod = new ThreadMethod();
            threadMethod.threadUpdateProgress += ThreadUpdateProgress;
            threadMethod.threadSetLabelTextEvent += ThreadSetLabelText;
            threadMethod.threadUnzip += ThreadUnzip;
            // Handlers are attached before Start because Run raises the events directly while
            // Application.Run is still starting on this thread.
            m_Thread = new Thread(threadMethod.Run);
            m_Thread.Start();

            m_Form.FormClosed += Updater_FormClosed;
            Application.Run(m_Form);
        }

        private static void Updater_FormClosed(object sender, FormClosedEventArgs e)
        {
            threadMethod.IsCancel = true;
        }

        /// <summary>
        /// Raised by Run on the worker thread, so every form update goes through Invoke. Whether
        /// extraction succeeds or throws, the process exits at the end.
        /// </summary>
        private static void ThreadUnzip(object sender, EventArgs e)
        {
            Common.DeleteFolder(currentDirectory);

            setLabelDelegate dl = setLabelText;
            if (!threadMethod.IsCancel)
            {
                m_Form.Invoke(dl, Resources.ESLZIP);
            }
            try
            {
                string fileName = System.IO.Path.Combine(currentDirectory, ZipFile);
                System.IO.Compression.ZipStorer zipStorer = System.IO.Compression.ZipStorer.Open(fileName, System.IO.FileAccess.Read);
                System.Collections.Generic.List<System.IO.Compression.ZipStorer.ZipFileEntry> ls = zipStorer.ReadCentralDir();
                int pos = 0;
                foreach (System.IO.Compression.ZipStorer.ZipFileEntry entry in ls)
                {
                    string fpath = System.IO.Path.GetDirectoryName(entry.FilenameInZip);
                    string fname = System.IO.Path.GetFileName(entry.FilenameInZip);
                    // Entries whose file name is in Common.ignoreList are neither extracted nor
                    // counted toward progress.
                    if (!Common.ignoreList.Contains(fname)) {
                        // Skips any entry whose combined, normalised path lands outside
                        // currentDirectory, such as a name starting with ..\.
                        if (!IsInsideFolder(currentDirectory, System.IO.Path.Combine(currentDirectory, entry.FilenameInZip))) continue;
                        string fd = System.IO.Path.Combine(currentDirectory, fpath);
                        if (!System.IO.Directory.Exists(fd)) System.IO.Directory.CreateDirectory(fd);
                        string fp = System.IO.Path.Combine(currentDirectory, entry.FilenameInZip);
                        zipStorer.ExtractFile(entry, fp);
                        pos++;
                        m_Form.Invoke(dl, Resources.Extract + " " + fname);
                        // Progress is per mille of all entries in the archive: with 8 entries, the
                        // 2nd one extracted reports (2/8)*1000 = 250.
                        ThreadUpdateProgress((int)(((float)pos / ls.Count) * 1000), new EventArgs());
                    }
                }
                zipStorer.Close();

                // The archive is deleted only after every entry has been written, and then the
                // path to Resources.Dtx2020Exe is passed to Common.StartDtx2020EXE.
                if (System.IO.File.Exists(fileName)) System.IO.File.Delete(fileName);
                m_Form.Invoke(dl, Resources.Finished);

                Common.StartDtx2020EXE(System.IO.Path.Combine(currentDirectory, Resources.Dtx2020Exe));
            }
            catch (Exception ex)
            {
                MessageBox.Show(Resources.ESLUZERR + ex.Message, Resources.TitleBox);
            }
            Environment.Exit(0);
            m_Form.Close();
        }

        /// <summary>
        /// Both paths are normalised with GetFullPath, and a separator is appended to the root so
        /// that C:\App does not match C:\AppOld\x. The comparison ignores case, and an empty
        /// baseDir means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                root += System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private static void ThreadSetLabelText(object sender, EventArgs e)
        {
            string text = Convert.ToString(sender);
            setLabelDelegate dl = setLabelText;
            if (!threadMethod.IsCancel)
            {
                m_Form.Invoke(dl, text);
            }
        }

        private static void ThreadUpdateProgress(object sender, EventArgs e)
        {
            int value = Convert.ToInt32(sender);
            setProgressValueDelegate dl = setProgressValue;
            if (!threadMethod.IsCancel)
            {
                m_Form.Invoke(dl, value);
            }
        }

        private static void setProgressValue(int value)
        {
            // Values above the bar's Maximum are ignored, so the bar keeps its last value.
            if (value <= m_Form.progressBar1.Maximum)
            {
                m_Form.progressBar1.Value = value;
            }
        }

        private delegate void setLabelDelegate(string nowText);

        private static void setLabelText(string nowText)
        {
            m_Form.label1.Text = nowText;
        }

        private delegate void setProgressValueDelegate(int nowValue);
    }

}
