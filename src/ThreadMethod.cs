/*
 * Performs the update on a worker thread. It downloads the archive from Program.ZipURL into a .tmp
 * file, resuming a partial download when the server's ETag still matches a cached one. It then
 * ends any process whose name contains Resources.Dtx2020Process and raises threadUnzip. Status and
 * progress leave only through the three events. IsCancel, set from the UI thread, stops the read
 * loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Updater.Properties;

namespace Updater
{
    public class ThreadMethod
    {
        public event EventHandler threadUpdateProgress;
        public event EventHandler threadSetLabelTextEvent;
        public event EventHandler threadUnzip;

        /// <summary>
        /// Returns the id of the first process whose name contains Resources.Dtx2020Process (a
        /// case-sensitive match), or -1 if none does.
        /// </summary>
        private int GetDTX2020ProcessId()
        {
            foreach (Process p in Process.GetProcesses())
            {
                if (p.ProcessName.IndexOf(Resources.Dtx2020Process) > -1)
                {
                    return p.Id;
                }
            }
            return -1;
        }
       
        /// <summary>
        /// After a successful download, kills a running match and waits one second. It then checks
        /// up to five times, showing a message each time one is still found. If the fifth check
        /// still finds one, the program exits without extracting.
        /// </summary>
        public void Run()
        {
            if (DownloadFilePackage(Program.ZipURL))
            {
                int processID = GetDTX2020ProcessId();
                if (processID != -1)
                {
                    Process.GetProcessById(processID).Kill();
                    Thread.Sleep(1000);
                }

                for (int i = 0; i < 5; i++)
                {
                    processID = GetDTX2020ProcessId();
                    if (processID == -1) break;
                    MessageBox.Show(Resources.ESLMUST, Resources.TitleBox);
                }
                if (processID != -1)
                {
                    MessageBox.Show(Resources.C3, Resources.TitleBox);
                    Environment.Exit(0);
                    return;
                }

                threadUnzip(new object(), new EventArgs());
            }
            else
            {
                MessageBox.Show(Resources.A0, Resources.TitleBox);
            }
        }

        public bool IsCancel = false;
        /// <summary>
        /// Counts bytes from the current response only, excluding bytes already in the .tmp file.
        /// </summary>
        public int downloaded = 0;

        public bool DownloadFilePackage(string URL)
        {
            int totalBytes = 0;

            // IsResume must run before the request: it decides whether to resume and may write the
            // .etag file for this download.
            bool IsResumeDownloadSupported = IsResume(URL, Path.GetFileName(URL));

            Program.ZipFile = Path.GetFileName(URL);
            string tmpFile = Program.ZipFile + ".tmp";

            bool success = false;
            FileMode mode = FileMode.Create;

            Stream st = null;
            FileStream fs = null;
            HttpWebResponse response = null;
            FileInfo fileInfo = null;

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(URL);
                if (IsResumeDownloadSupported)
                {
                    fileInfo = new FileInfo(tmpFile);
                    // Asks for bytes from the current .tmp length onward and appends them to it; a
                    // 400-byte partial requests byte 400 to the end.
                    webRequest.AddRange((int)fileInfo.Length);
                    mode = FileMode.Append;
                }
                response = (HttpWebResponse)webRequest.GetResponse();
                // Any status other than 206 Partial Content carries the whole file, so the partial
                // is overwritten rather than appended to.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                {
                    IsResumeDownloadSupported = false;
                    mode = FileMode.Create;
                }
                st = response.GetResponseStream();
                threadSetLabelTextEvent(Resources.Down, new EventArgs());
                // For a 206 response, ContentLength counts only the remaining bytes.
                totalBytes = (int)response.ContentLength;
                byte[] buffer = new byte[10 * 1024];
                long sumBytes = 0;
                fs = new FileStream(tmpFile, mode);
                int byteSize;
                while ((byteSize = st.Read(buffer, 0, buffer.Length)) > 0 && !IsCancel)
                {
                    fs.Write(buffer, 0, byteSize);
                    sumBytes += byteSize;
                    downloaded = (int)sumBytes;
                    float nowValue = 0;
                    if (IsResumeDownloadSupported)
                    {
                        // Adds the cached partial to both sides: with 400 bytes cached, 600
                        // remaining and 300 received, (300+400)/(600+400) = 0.7, which is reported
                        // as 700.
                        nowValue = ((float)downloaded + fileInfo.Length) / ((float)totalBytes + fileInfo.Length);
                    }
                    else
                    {
                        nowValue = (float)downloaded / totalBytes;
                    }
                    threadUpdateProgress((int)(nowValue * 1000), new EventArgs());

                }
                // A cancelled download keeps its .tmp and .etag files, so a later run can resume
                // it.
                if (IsCancel)
                {
                    threadSetLabelTextEvent(Resources.CAN + " " + Resources.Down + "?", new EventArgs());
                }
                else if (byteSize >= 0)
                {
                    success = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ex.Source);
                return false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Flush();
                    fs.Close();
                }
                if (st != null)
                {
                    st.Close();
                }
                if (response != null)
                {
                    response.Close();
                }
            }

            // Only a completed download replaces the older archive with the .tmp file and removes
            // the .etag file.
            if (success)
            {
                if (File.Exists(Program.ZipFile)) File.Delete(Program.ZipFile);
                File.Move(tmpFile, Program.ZipFile);
                string etagFileName = Program.ZipFile + ".etag";
                if (File.Exists(etagFileName))
                {
                    File.Delete(etagFileName);
                }
            }

            // Compares the bytes of this response with its ContentLength, so a cancelled read that
            // stops short returns false.
            if (downloaded >= totalBytes) return true;
            return false;
        }

        /// <summary>
        /// Sends a separate request only to read its headers. Resuming requires that Accept-Ranges
        /// is not "none", that both .tmp and .etag exist, and that the cached tag is non-empty and
        /// equals the current ETag. Otherwise any current tag is cached for the download about to
        /// start. Any exception yields false.
        /// </summary>
        private bool IsResume(string URL, string fileName)
        {
            string tmpFile = fileName + ".tmp";
            string etagFileName = fileName + ".etag";
            bool IsResumeDownloadSupported = false;
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest webRequest = WebRequest.Create(URL) as HttpWebRequest;
                webRequest.Proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                response = (HttpWebResponse)webRequest.GetResponse();
                if (GetAcceptRanges(response))
                {
                    string eTag = GetEtag(response);
                    if (File.Exists(tmpFile) && File.Exists(etagFileName))
                    {
                        string eTagCache = File.ReadAllText(etagFileName);
                        if (!string.IsNullOrEmpty(eTagCache) && !string.IsNullOrEmpty(eTag) && eTag == eTagCache)
                        {
                            IsResumeDownloadSupported = true;
                        }
                    }
                    if (!IsResumeDownloadSupported && !string.IsNullOrEmpty(eTag))
                    {
                        File.WriteAllText(etagFileName, eTag);
                    }
                }
            }
            catch
            { }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }

            return IsResumeDownloadSupported;
        }

        private static bool GetAcceptRanges(WebResponse res)
        {
            // A missing Accept-Ranges header counts as support; only the value "none" rules it
            // out.
            if (null != res.Headers["Accept-Ranges"] && res.Headers["Accept-Ranges"] == "none")
            {
                return false;
            }
            return true;
        }

        private static string GetEtag(WebResponse res)
        {
            if (null != res.Headers["ETag"])
            {
                return res.Headers["ETag"];
            }
            return null;
        }


    }
}
