/*
 * Downloads each file node of the update XML over HTTP into a subfolder of the update folder named
 * after the node, reporting progress through a delegate on a 0–1000 scale. The constructor drops
 * nodes with an empty DownloadUrl and splits the scale evenly among the rest. For each node,
 * DownloadFiles stops if a process named after the file has a window. It then reads the response
 * headers and compares the server's size and Last-Modified with the record SetupVersion reads, to
 * skip the file, resume it with a Range request or restart it. After checking free disk space it
 * records the server values and streams the body in 512-byte blocks. Any failure sets ErrorMessage
 * and returns false at once, so later nodes are not fetched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Threading;
using System.Xml;

namespace SelbeRex
{
    public class Download
    {
        /// <summary>
        /// 自定义更新进度条委托
        /// </summary>
        public delegate void UpdateProgressBar(int maximum, int value);

        private const int BUFFER_LENGTH = 512;
        /// <summary>
        /// Full progress-bar scale for all files together; each file gets an equal share of it
        /// (m_dlPBValue).
        /// </summary>
        private const int pbMaximum = 1000;
        private double m_dlPBValue;
        private string m_localPath;
        private UpdateProgressBar m_proBar;
        private int m_count;
        private string[] m_dlitems;
        private XmlNodeList m_dlnodes;

        /// <summary>
        /// ANSI entry point; the first out value is the free space available to the calling user on
        /// the volume of the given root path.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExA")]
        public static extern int GetDiskFreeSpaceEx(
               string lpRootPathName,
               out long lpFreeBytesAvailable,
               out long lpTotalNumberOfBytes,
               out long lpTotalNumberOfFreeBytes

            );
        private string errorMessage = String.Empty;
        public string ErrorMessage { get { return this.errorMessage; } }

        /// <summary>
        /// The loop iterates over a copied list, so removing nodes does not disturb the
        /// enumeration. When the list passed in is a live ChildNodes list, as MainForm passes, the
        /// later Count already excludes the removed nodes.
        /// </summary>
        public Download(XmlNodeList dlxmlnodes, string localPath, UpdateProgressBar proBar)
        {
            this.m_proBar = proBar;
            this.m_localPath = localPath;
            this.m_dlnodes = dlxmlnodes;

            foreach (XmlNode node in m_dlnodes.Cast<XmlNode>().ToList())
            {
                if (String.IsNullOrEmpty(node.Attributes["DownloadUrl"].Value))
                {
                    node.ParentNode.RemoveChild(node);
                }
            }
            this.m_count = m_dlnodes.Count;

            // For example, two nodes give 500 per file. With zero nodes the double division yields
            // infinity instead of throwing, and the loop in DownloadFiles then never runs.
            m_dlPBValue = (double)pbMaximum / m_count;
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <returns></returns>
        public bool DownloadFiles()
        {

            // These are declared outside the loop because the final UpdateVersionXML call after
            // the loop uses the values left by the last node.
            string filename = string.Empty;
            string downloadUrl = string.Empty;
            string fullFilepath = string.Empty;
            string filepath = string.Empty;
            long o_file_length = 0;
            string lastmodify = string.Empty;

            for (int count = 0; count < this.m_count; count++)
            {
                StringBuilder sbXMLPath = new StringBuilder();

                filename = this.m_dlnodes[count].Attributes["FileName"].Value;
                // The URL is stored percent-encoded in the XML and is decoded as UTF-8 before the
                // request.
                downloadUrl = System.Web.HttpUtility.UrlDecode(this.m_dlnodes[count].Attributes["DownloadUrl"].Value, System.Text.Encoding.GetEncoding("UTF-8"));
                
                // The subfolder is named after the node's element name. MainForm names that
                // element with the first-update tag, so the folder equals
                // Common.GetFirstUpdatePath(). fullFilepath points to the same folder as long as
                // m_localPath is the local update path.
                filepath = Path.Combine(Common.GetLocalUpdatePath(), this.m_dlnodes[count].Name);
                sbXMLPath.AppendFormat(Common.GetLocalUpdatePath() + "\\{0}\\LocalVersionInfo_{0}.xml", this.m_dlnodes[count].Name);
                fullFilepath = Path.Combine(this.m_localPath + "\\" + this.m_dlnodes[count].Name, filename);

                // For example, "Setup.exe" is looked up as process "Setup". If that program shows
                // a window, the method stops before touching the file.
                IntPtr formHandle = Common.GetFormHandle(filename.Replace(".exe", string.Empty));

                if (formHandle != IntPtr.Zero)
                {
                    this.errorMessage = System.Configuration.ConfigurationManager.AppSettings["DownloadFailureMsg"];
                    return false;
                }

                if (Directory.Exists(filepath) == false)
                {
                    Directory.CreateDirectory(filepath);
                }

                try
                {
                    HttpWebRequest request = WebRequest.Create(downloadUrl) as HttpWebRequest;
                    if (request != null)
                    {
                        WebProxy proxy = WebProxy.GetDefaultProxy();

                        if (proxy != null)
                        {
                            proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                            request.Proxy = proxy;
                        }

                        // The first request only needs the headers, so it gets a 5-second timeout;
                        // the body request below uses 10 seconds.
                        request.Timeout = 5000;

                        try
                        {
                            HttpWebResponse response = request.GetResponse() as HttpWebResponse;

                            if (response != null)
                            {
                                o_file_length = response.ContentLength;
                                // LastModified is turned into a string here and compared as a
                                // string with the stored record. Both sides come from this same
                                // ToString call.
                                lastmodify = response.LastModified.ToString();
                            }
                            bool resume = false;
                            long responseLength = o_file_length;
                            long CurValue = 0;
                            long beginOfFile = 0;

                            FileStream fs;

                            string xmlFilePath = System.IO.Path.Combine(Common.GetFirstUpdatePath(), Common.FirstUpdateVersion_XML);
                            // A resume is considered only when both the partial file and the
                            // version record exist; otherwise a new file is created.
                            if (File.Exists(fullFilepath) && File.Exists(xmlFilePath))
                            {
                                SetupVersion sp = new SetupVersion(xmlFilePath);

                                // OpenWrite does not truncate, and the stream starts at position
                                // 0.
                                fs = File.OpenWrite(fullFilepath);

                                // A matching size and date means the server file is unchanged
                                // since the record was written.
                                if (sp.LastModify == lastmodify && sp.Size == o_file_length.ToString())
                                {
                                    if (o_file_length == fs.Length)
                                    {

                                        fs.Close();
                                        response.Close();
                                        // An already complete file sets the bar to 100 of 100 and
                                        // goes on to the next node without downloading again.
                                        m_proBar(100, 100);
                                        continue;
                                    }
                                    else if (o_file_length > fs.Length)
                                    {
                                        // For example, a 1000-byte server file with 400 bytes on
                                        // disk gives beginOfFile 400, responseLength 600 and
                                        // progress starting at 400. Seeking 400 from position 0
                                        // puts the write position at the end of the existing data.
                                        beginOfFile = fs.Length;
                                        responseLength = o_file_length - fs.Length;

                                        CurValue = fs.Length;
                                        fs.Seek(beginOfFile, SeekOrigin.Current);
                                        resume = true;
                                    }
                                    else if (o_file_length < fs.Length)
                                    {
                                        // A local file longer than the server's copy cannot be a
                                        // prefix of it, so it is recreated empty.
                                        fs.Close();
                                        File.Delete(fullFilepath);
                                        fs = new FileStream(fullFilepath, FileMode.Create);
                                    }
                                }
                                else
                                {
                                    // The server file changed, so the local copy is truncated and
                                    // the download starts from byte 0.
                                    fs.SetLength(0);
                                }
                            }
                            else
                            {
                                responseLength = o_file_length;
                                fs = new FileStream(fullFilepath, FileMode.Create);
                            }
                            
                            if (resume)
                            {
                                // A resume drops the first response and sends a new request with a
                                // Range header starting at beginOfFile. AddRange takes an int
                                // here, which limits the offset to int range.
                                response.Close();
                                request = null;

                                request = WebRequest.Create(downloadUrl) as HttpWebRequest;

                                proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                                request.Proxy = proxy;
                                request.Timeout = 10000;
                                request.AddRange((int)beginOfFile);
                            }

                            HttpWebResponse response2 = request.GetResponse() as HttpWebResponse;

                            if (response2 != null)
                            {
                                Stream responseStream = response2.GetResponseStream();

                                try
                                {
                                    responseStream.ReadTimeout = 10000;


                                    byte[] buffer = new byte[BUFFER_LENGTH];
                                    int readCount = responseStream.Read(buffer, 0, BUFFER_LENGTH);

                                    // The first three characters, such as "C:\", serve as the root
                                    // for the disk query, so this expects a drive-letter path.
                                    string driverName = filepath.Substring(0, 3);
                                    long available;
                                    long totalNumberOfBytes;
                                    long totalNumberOfFreeBytes;
                                    GetDiskFreeSpaceEx(driverName, out available, out totalNumberOfBytes, out totalNumberOfFreeBytes);
                                    // Free space is compared only with the bytes still to fetch,
                                    // so a resumed file needs room just for its remainder.
                                    if (available < responseLength)
                                    {
                                        throw new SpaceException(System.Configuration.ConfigurationManager.AppSettings["NotEnoughSpaceMsg"].Replace("\\n", "\n"));
                                    }
                                    // The record is written before streaming starts. An
                                    // interrupted download therefore leaves a record that matches
                                    // the server plus a shorter file, which the next run resumes
                                    // through the branch above.
                                    Common.UpdateVersionXML(o_file_length.ToString(), lastmodify, filename);

                                    while (readCount > 0)
                                    {
                                        try
                                        {
                                            // CurValue is clamped to the file length, so progress
                                            // never passes this file's share of the scale.
                                            if ((CurValue + readCount) < o_file_length)
                                            {
                                                CurValue = readCount + CurValue;
                                            }
                                            else
                                            {
                                                CurValue = o_file_length;
                                            }
                                            fs.Write(buffer, 0, readCount);
                                            // For example, with two files (500 each), the second
                                            // file (count 1) half done gives (1 + 0.5) * 500 = 750
                                            // of 1000.
                                            this.m_proBar(pbMaximum, (int)Math.Round((count + (double)CurValue / o_file_length) * m_dlPBValue));
                                            readCount = responseStream.Read(buffer, 0, BUFFER_LENGTH);
                                        }
                                        catch (ThreadAbortException)
                                        {
                                            fs.Close();
                                            this.errorMessage = System.Configuration.ConfigurationManager.AppSettings["DownloadFail"];
                                            return false;
                                        }
                                        catch (IOException)
                                        {
                                            fs.Close();
                                            this.errorMessage = System.Configuration.ConfigurationManager.AppSettings["LostInternetConnectionMsg"];
                                            return false;
                                        }
                                        catch
                                        {
                                            fs.Close();
                                            this.errorMessage = System.Configuration.ConfigurationManager.AppSettings["LostInternetConnectionMsg"];
                                            return false;
                                        }
                                    }
                                    fs.Close();
                                }
                                finally
                                {
                                    if (responseStream != null)
                                    {
                                        responseStream.Dispose();
                                    }
                                }
                            }

                        }

                        catch (SpaceException ex)
                        {
                            this.errorMessage = ex.Message;
                            return false;
                        }
                        catch (IOException ex)
                        {
                            this.errorMessage = ex.Message;
                            return false;
                        }
                        catch (Exception)
                        {
                            this.errorMessage = System.Configuration.ConfigurationManager.AppSettings["DownloadFail"];
                            return false;
                        }

                    }

                }
                catch (Exception)
                {
                    this.errorMessage = System.Configuration.ConfigurationManager.AppSettings["ConnectInternetFailureMsg"];
                    return false;
                }
            }
            // This rewrites the record with the values of the last node processed.
            Common.UpdateVersionXML(o_file_length.ToString(), lastmodify, filename);

            return true;
        }

    }
}
