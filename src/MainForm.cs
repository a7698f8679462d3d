/*
 * Runs the update flow. On load it queries a version-check URL from app settings and turns the
 * reply into a small UpdateDownload XML. It then either shows a failure message and exits, or
 * starts a worker thread that runs Download over that XML's child nodes. The worker reaches the UI
 * only through Invoke, for progress, status text, errors and the final step. On success,
 * DownLoadComplete writes a text file holding a Setup.exe path one folder above the executable,
 * starts the downloaded file and exits. m_allowClose decides whether closing asks the user first;
 * each flow that closes on its own sets it to true beforehand.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace SelbeRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The field initializer runs at construction, so the update folders exist before the form
        /// loads.
        /// </summary>
        private string m_localPath = Common.GetLocalUpdatePath();
        /// <summary>
        /// Set by TransformURL from the last segment of the download URL, and used by
        /// DownLoadComplete to find and start the downloaded file.
        /// </summary>
        private string m_downloadFileName = System.String.Empty;
        private string m_downLoadXML;
        private XmlDocument m_dlxmldoc;
        private XmlNodeList m_dlxmlnodes;
        /// <summary>
        /// While false and a worker thread exists, FormClosing pauses the worker and asks for
        /// confirmation.
        /// </summary>
        private bool m_allowClose;
        private Thread m_currentThread;
        private bool m_downloadCompleted;


        private delegate void DownLoadMethod();
        private delegate void NoParameterMethod();//无参数的回调
        private delegate void SetMessageMethod(string message);
        private delegate void UpdateProgressBarMethod(int maximum, int value);

        public MainForm()
        {
            InitializeComponent();
        }
        private void MainForm_Load(object sender, EventArgs e)
        {
            this.Text = System.Configuration.ConfigurationManager.AppSettings["MainFormTitle"];
            // GetDownloadXML returns either XML text or one of the three sentinel strings from
            // Common.
            m_downLoadXML = GetDownloadXML();

            if (m_downLoadXML != Common.UpdateErrorString &&
                    m_downLoadXML != Common.UpdateNoAvable &&
                        m_downLoadXML != Common.NoConnection)
            {
                DownLoadProcess(m_downLoadXML);
            }
            else
            {
                if (m_downLoadXML == Common.UpdateErrorString)
                {
                    System.Windows.Forms.MessageBox.Show(
                       System.Configuration.ConfigurationManager.AppSettings["ConnectInternetFailureMsg"].Replace("\\n", "\n"), "Update Failure",
                       System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                }
                else if (m_downLoadXML == Common.UpdateNoAvable)
                {
                    System.Windows.Forms.MessageBox.Show(
                           System.Configuration.ConfigurationManager.AppSettings["ConnectServerFailureMsg"].Replace("\\n", "\n"), "Update Failure",
                           System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                }
                else if (m_downLoadXML == Common.NoConnection)
                {
                    System.Windows.Forms.MessageBox.Show(
                           System.Configuration.ConfigurationManager.AppSettings["ConnectInternetFailureMsg"].Replace("\\n", "\n"), "Update Failure",
                           System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                }

                // This is set before Exit so FormClosing does not prompt.
                m_allowClose = true;
                System.Windows.Forms.Application.Exit();
            }
        }

        private void btn_cancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 获得下载XML
        /// </summary>
        /// <returns></returns>
        public string GetDownloadXML()
        {
            string downLoadXML = string.Empty;

            // A missing setting returns the "Not Available" sentinel, which Load reports with
            // ConnectServerFailureMsg.
            if (String.IsNullOrEmpty(System.Configuration.ConfigurationManager.AppSettings["VersionValidateUrl"]))
            {
                return Common.UpdateNoAvable;
            }

            string updateDownloadURL = string.Empty;

            // A trailing slash is added when missing, so the query string follows "base/".
            if (System.Configuration.ConfigurationManager.AppSettings["VersionValidateUrl"].EndsWith("/"))
            {
                updateDownloadURL = System.Configuration.ConfigurationManager.AppSettings["VersionValidateUrl"];
            }
            else
            {
                updateDownloadURL = System.Configuration.ConfigurationManager.AppSettings["VersionValidateUrl"] + "/";
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}?PID={1}&Version={2}", updateDownloadURL,
                System.Configuration.ConfigurationManager.AppSettings["UpdatePID"],
                System.Configuration.ConfigurationManager.AppSettings["Version"]);

            HttpWebRequest request = WebRequest.Create(sb.ToString()) as HttpWebRequest;
            if (request != null)
            {
                WebProxy proxy = WebProxy.GetDefaultProxy();

                if (proxy != null)
                {
                    proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    request.Proxy = proxy;
                }
                request.Timeout = 10000;

                try
                {
                    // GetResponse throws WebException for failed connections and error status
                    // codes. The catch below turns these into the NoConnection sentinel.
                    HttpWebResponse response = request.GetResponse() as HttpWebResponse;

                    if (response != null)
                    {

                        using (StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                        {
                            string tmpValue = sr.ReadToEnd();

                            // The reply must start with "<Update" and mention a .zip, .exe or .msi
                            // file.
                            if (ValidateURLString(tmpValue))
                            {
                                downLoadXML = TransformURL(tmpValue, Common.FirstUpdate_Tag);
                                if (downLoadXML.Length > 0)
                                {
                                    StringBuilder sbRootElement = new StringBuilder();
                                    // The single element is wrapped in an UpdateDownload root,
                                    // which DownLoadProcess selects to get its children.
                                    sbRootElement.AppendFormat("<?xml version=\"1.0\" encoding=\"utf-8\" ?><UpdateDownload>{0}</UpdateDownload>", downLoadXML);
                                    downLoadXML = sbRootElement.ToString();
                                }
                                else
                                {
                                    downLoadXML = Common.UpdateNoAvable;
                                }
                            }
                            else
                            {
                                downLoadXML = Common.UpdateNoAvable;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    this.lab_message.Text = System.Configuration.ConfigurationManager.AppSettings["ConnectFailureLabMsg"];

                    downLoadXML = Common.NoConnection;
                    return downLoadXML;
                }

            }
            // If the request object is not an HttpWebRequest, downLoadXML stays empty. Load then
            // passes the empty string to DownLoadProcess, which starts no thread.
            this.lab_message.Text = System.Configuration.ConfigurationManager.AppSettings["ConnectSuccessLabMsg"];
            return downLoadXML;
        }

        /// <summary>
        /// 转换URL子节点封装成
        /// </summary>
        /// <param name="url">URL字符串</param>
        /// <param name="updatetype">更新类型</param>
        /// <returns></returns>
        private string TransformURL(string url, string updatetype)
        {
            string downLoadElement = string.Empty;
            string version = string.Empty;
            string downLoadUrl = string.Empty;
            string filename;
            string checksum = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                // The reply gets an XML declaration prepended. A missing Update element or a
                // missing NewVersion or URL attribute throws, and the catch turns that into an
                // empty result.
                doc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8""?>" + url);
                XmlNode node = doc.SelectSingleNode("//Update");
                version = node.Attributes["NewVersion"].Value;
                downLoadUrl = node.Attributes["URL"].Value;

                // For example, ".../files/setup.exe" gives "setup.exe". A URL without a '/' gives
                // index 0, so the whole string is taken.
                int index = downLoadUrl.LastIndexOf("/") + 1;
                filename = downLoadUrl.Substring(index, downLoadUrl.Length - index);
                m_downloadFileName = filename;
                if (version.Length > 0 && downLoadUrl.Length > 0)
                {
                    StringBuilder sbDownLoadElement = new StringBuilder();
                    // The element name is updatetype (the first-update tag), which Download later
                    // uses as the folder name. Checksum is always written empty. The other values
                    // are escaped because they go into attribute text.
                    sbDownLoadElement.AppendFormat("<{0} Version=\"{1}\" DownloadUrl=\"{2}\" FileName=\"{3}\" Checksum=\"{4}\"/>",
                        updatetype, System.Security.SecurityElement.Escape(version), System.Security.SecurityElement.Escape(downLoadUrl), System.Security.SecurityElement.Escape(filename), checksum);
                    downLoadElement = sbDownLoadElement.ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
            return downLoadElement;
        }

        /// <summary>
        /// 验证URL字符串
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private bool ValidateURLString(string url)
        {
            bool validateResult = false;
            if (url.Contains(".zip") || url.Contains(".exe") || url.Contains(".msi"))
            {
                if (url.StartsWith("<Update"))
                {
                    validateResult = true;
                }
            }
            return validateResult;
        }

        /// <summary>
        /// 处理更新文件
        /// </summary>
        /// <param name="downloadxmlstr">下载XML字符串</param>
        private void DownLoadProcess(string downloadxmlstr)
        {
            m_dlxmldoc = new XmlDocument();
            if (!string.IsNullOrEmpty(downloadxmlstr))
            {
                m_dlxmldoc.LoadXml(downloadxmlstr);

                // This selects the root element relative to the document. Its ChildNodes list is
                // live and is handed to Download, which removes entries from it.
                m_dlxmlnodes = m_dlxmldoc.SelectSingleNode("UpdateDownload").ChildNodes;

                // Lets pending UI messages, such as the new label text, be processed before the
                // worker starts.
                Application.DoEvents();

                ThreadStart threadstart = new ThreadStart(new DownLoadMethod(this.DownloadALL));
                m_currentThread = new Thread(threadstart);
                m_currentThread.Start();
            }
        }

        /// <summary>
        /// 下载函数
        /// </summary>
        private void DownloadALL()
        {
            // Runs on the worker thread. Each UI access goes through Invoke, which blocks until
            // the UI thread has run the call.
            if (m_dlxmlnodes != null)
            {
                Download download = new Download(m_dlxmlnodes, m_localPath, new Download.UpdateProgressBar(RunUpdateProgressBar));
                this.Invoke(new SetMessageMethod(SetMessage), System.Configuration.ConfigurationManager.AppSettings["DownloadingLabMsg"]);
                if (download.DownloadFiles())
                {
                    this.Invoke(new SetMessageMethod(SetMessage), System.Configuration.ConfigurationManager.AppSettings["DownloadSuccessMsg"]);
                    this.Invoke(new NoParameterMethod(DownLoadComplete));
                }
                else
                {
                    this.Invoke(new SetMessageMethod(ShowDownloadError), download.ErrorMessage);
                    this.Invoke(new NoParameterMethod(ExitProgram));
                }

            }
        }

        /// <summary>
        /// 下载完成
        /// </summary>
        private void DownLoadComplete()
        {
            // This is set first so the Exit below closes the form without the confirmation prompt.
            m_allowClose = true;
            // Download wrote the file to the local update path plus the node name, which is the
            // first-update tag, so it is the same folder as GetFirstUpdatePath().
            if (File.Exists(Path.Combine(Common.GetFirstUpdatePath(), m_downloadFileName)))
            {
                string URIPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Contoso");
                CreateFolder(URIPath);

                string SetupPath = System.IO.Path.Combine(URIPath, "iXL");
                CreateFolder(SetupPath);

                try
                {
                    using (StreamWriter sw = new StreamWriter(System.IO.Path.Combine(SetupPath, "SetupTitle.txt")))
                    {
                        sw.Write(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "..\\Setup.exe"));
                    }
                }
                catch { }

                Process.Start(Path.Combine(Common.GetFirstUpdatePath(), m_downloadFileName));
                // A short pause after starting the downloaded program, before this application
                // exits.
                Thread.Sleep(500);
            }
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// 更新进度
        /// </summary>
        /// <param name="maximum"></param>
        /// <param name="value"></param>
        private void RunUpdateProgressBar(int maximum, int value)
        {
            // Download calls this from the worker thread; Invoke moves the update onto the UI
            // thread. An already complete file arrives as (100, 100), which also resets Maximum to
            // 100.
            this.Invoke(new UpdateProgressBarMethod(UpdateProgressBar), maximum, value);
        }
        private void UpdateProgressBar(int maximum, int value)
        {
            this.pb_Download.Maximum = maximum;
            this.pb_Download.Value = value;
        }
        private void SetMessage(string message)
        {
            lab_message.Text = message;
        }
        private void ShowDownloadError(string message)
        {
            System.Windows.Forms.MessageBox.Show(message.Replace("\\n", "\n"), "Update Failure",
               System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
        }
        private void ExitProgram()
        {
            m_allowClose = true;
            this.Close();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!m_allowClose && m_currentThread != null)
            {
                // The worker is paused while the confirmation box is open, so the download does
                // not advance behind it.
                m_currentThread.Suspend();

                if (System.Windows.Forms.MessageBox.Show(System.Configuration.ConfigurationManager.AppSettings["CancelConfirmMsg"].Replace("\\n", "\n"), "Confirm",
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == DialogResult.Yes)
                {

                    // The thread is resumed before Abort because aborting a suspended thread
                    // raises ThreadStateException.
                    if ((m_currentThread.ThreadState & (System.Threading.ThreadState.Suspended | System.Threading.ThreadState.SuspendRequested)) != 0)
                    {
                        m_currentThread.Resume();
                        m_currentThread.Abort();
                    }
                }
                else
                {

                    if ((m_currentThread.ThreadState & (System.Threading.ThreadState.Suspended | System.Threading.ThreadState.SuspendRequested)) != 0)
                    {
                        m_currentThread.Resume();
                    }
                    // Answering No resumes the worker and cancels the close.
                    e.Cancel = true;
                    return;
                }
            }
            else
            {
                if (m_currentThread != null)
                {
                    // Closing on the allowed path aborts any worker; for a thread that has already
                    // finished, Abort has no effect.
                    m_currentThread.Abort();
                }
            }
        }

        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="folder"></param>
        public static void CreateFolder(string folder)
        {
            if (Directory.Exists(folder) == false)
            {
                Directory.CreateDirectory(folder);
            }
        }

    }
}
