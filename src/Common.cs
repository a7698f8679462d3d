/*
 * Builds a per-machine folder tree under the common application-data folder, creating each level
 * on demand, and keeps a small XML record of the downloaded setup file's size, name and
 * last-modified stamp. Each path getter calls CreateFolder before it returns, so callers can write
 * into the returned path straight away. Download writes the server's values through
 * UpdateVersionXML before it streams a file, and SetupVersion reads them back on the next run to
 * decide whether a partial file can be resumed. GetFormHandle reports whether a named process is
 * running with a main window.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Xml;

namespace SelbeRex
{
    public class Common
    {
        /// <summary>
        /// 启动更新窗体标记
        /// </summary>
        public const string FirstUpdate_Tag = "FirstUpdate";
        public const string Company = "Contoso";
        public const string Product = "iXL";

        /// <summary>
        /// Sentinel strings that MainForm.GetDownloadXML returns in place of XML; MainForm_Load
        /// compares its result against these three values to choose the error message.
        /// </summary>
        public const string UpdateNoAvable = "Not Available";
        public const string UpdateErrorString = "Error";
        public const string NoConnection = "NoConnection";
        public const string RunProgramName = "iXLFirstUpdate.exe";
        /// <summary>
        /// Name of the version record, kept inside the first-update folder (see
        /// GetFirstUpdatePath).
        /// </summary>
        public const string FirstUpdateVersion_XML = "VersionInfo.xml";

        /// <summary>
        /// Program.Main shows no form when this returns a non-zero handle.
        /// </summary>
        public static IntPtr GetUpdateProgramHandle()
        {
            return GetFormHandle("iXLUpdater");
        }

        public static string GetLocalUpdatePath()
        {
            string localPath = System.IO.Path.Combine(GetProductAllUserRootFolder(), "Update");
            CreateFolder(localPath);
            return localPath;
        }

        public static string GetFirstUpdatePath()
        {
            string firstUpdatePath = System.IO.Path.Combine(GetLocalUpdatePath(), FirstUpdate_Tag);
            CreateFolder(firstUpdatePath);
            return firstUpdatePath;
        }

        /// <summary>
        /// GetProcessesByName takes the name without ".exe", which is why Download strips that
        /// suffix first. The loop stops at the first process that has a main window. The result is
        /// zero when no such process runs or none of them has a window.
        /// </summary>
        public static IntPtr GetFormHandle(string processName)
        {
            IntPtr windowHwnd = IntPtr.Zero;
            Process[] processRunning;
            processRunning = Process.GetProcessesByName(processName);
            foreach (Process pr in processRunning)
            {
                windowHwnd = pr.MainWindowHandle;
                if (windowHwnd != IntPtr.Zero)
                {
                    break;
                }
            }
            return windowHwnd;
        }

        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="folder"></param>
        public static void CreateFolder(string folder)
        {
            // Directory.CreateDirectory also creates any missing parent folders.
            if (Directory.Exists(folder) == false)
            {
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// Yields CommonApplicationData\&lt;Company&gt;\&lt;Product&gt; and creates both levels if
        /// they are missing.
        /// </summary>
        public static string GetProductAllUserRootFolder()
        {
            string rootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Company);
            CreateFolder(rootFolder);
            string productRootFolder = Path.Combine(rootFolder, Product);
            CreateFolder(productRootFolder);
            return productRootFolder;
        }

        /// <summary>
        /// Stores the three values on the Setup element of the version record. If the file exists,
        /// its attributes are overwritten through the DOM, which escapes them on save. If loading
        /// fails or the element or an attribute is missing, the file is deleted and the method
        /// calls itself, so the second call takes the else branch and writes a fresh record.
        /// </summary>
        public static void UpdateVersionXML(string size, string lastmodify, string filename)
        {
            StringBuilder sbVersionXML = new StringBuilder();
            sbVersionXML.AppendFormat(System.IO.Path.Combine(GetFirstUpdatePath(), FirstUpdateVersion_XML));
            if (File.Exists(sbVersionXML.ToString()))
            {
                XmlDocument doc = new XmlDocument();

                try
                {
                    doc.Load(sbVersionXML.ToString());
                    XmlNode xmlnode = doc.SelectSingleNode("//LocalVersionInfos//VersionInfo//Setup");
                    xmlnode.Attributes["Size"].Value = size;
                    xmlnode.Attributes["FileName"].Value = filename;
                    xmlnode.Attributes["LastModify"].Value = lastmodify;
                    doc.Save(sbVersionXML.ToString());
                    sbVersionXML.Remove(0, sbVersionXML.Length);
                }
                catch (Exception)
                {
                    File.Delete(sbVersionXML.ToString());
                    UpdateVersionXML(size, lastmodify,filename);
                }
            }
            else
            {
                try
                {
                    StringBuilder sbVersionXMLTemp = new StringBuilder();
                    // The values go into attribute text of a literal string, so each is escaped
                    // with SecurityElement.Escape first.
                    sbVersionXMLTemp.AppendFormat("<?xml version=\"1.0\" encoding=\"utf-8\" ?><LocalVersionInfos><VersionInfo><Setup Size=\"{0}\" FileName=\"{1}\" LastModify=\"{2}\"></Setup></VersionInfo></LocalVersionInfos>",
                                                    System.Security.SecurityElement.Escape(size), System.Security.SecurityElement.Escape(filename), System.Security.SecurityElement.Escape(lastmodify));
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(sbVersionXMLTemp.ToString());
                    doc.Save(sbVersionXML.ToString());
                    sbVersionXML.Remove(0, sbVersionXML.Length);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
