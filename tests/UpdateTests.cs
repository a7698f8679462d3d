/*
 * Runs the updater's classes against the stub UpdateServer on the address and product id from the
 * app settings. It covers the version check through MainForm.GetDownloadXML, downloading and
 * resuming through Download, a whole run of the built program, the prompt on closing and the
 * rewriting of the local version record. xUnit builds a new instance for each test, so the
 * constructor clears the first-update folder every time. Each server is opened in a using block,
 * so its listener is closed before the next test starts one on the same prefix.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using SelbeRex.Stubs;
using Xunit;

namespace SelbeRex.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// CodeBase gives the assembly's original location even when the runner shadow-copies it,
        /// so Setup.exe is looked for beside the built tests.
        /// </summary>
        private static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(UpdateTests).Assembly.CodeBase).LocalPath);
        private static readonly string SetupFile = Path.Combine(Folder, "Setup.exe");
        private readonly List<string> m_progress = new List<string>();

        public UpdateTests()
        {
            // Deletes the folder with all its contents, so no download or version record from an
            // earlier test is seen as already there.
            Directory.Delete(Common.GetFirstUpdatePath(), true);
        }

        private static UpdateServer Serve(string newest)
        {
            // The server listens on the same VersionValidateUrl the updater queries and answers
            // only for UpdatePID, so newest alone decides whether an update is offered.
            return new UpdateServer(ConfigurationManager.AppSettings["VersionValidateUrl"], ConfigurationManager.AppSettings["UpdatePID"], newest, SetupFile);
        }

        private static XmlNodeList UpdateNodes()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(new MainForm().GetDownloadXML());
            // The children of UpdateDownload are the entries that Download takes.
            return doc.SelectSingleNode("UpdateDownload").ChildNodes;
        }

        private Download NewDownload(XmlNodeList nodes)
        {
            // Each progress callback is kept as "maximum/value" for the tests to check later.
            return new Download(nodes, Common.GetLocalUpdatePath(), (maximum, value) => m_progress.Add(maximum + "/" + value));
        }

        private static string DownloadedFile
        {
            get { return Path.Combine(Common.GetFirstUpdatePath(), "Setup.exe"); }
        }

        [Fact]
        public void UpdateCheckOffersOnlyANewerVersion()
        {
            using (Serve("9.1"))
            {
                XmlNodeList nodes = UpdateNodes();
                Assert.Equal(1, nodes.Count);
                Assert.Equal(Common.FirstUpdate_Tag, nodes[0].Name);
                Assert.Equal("9.1", nodes[0].Attributes["Version"].Value);
                Assert.EndsWith("/Setup.exe", nodes[0].Attributes["DownloadUrl"].Value);
                Assert.Equal("Setup.exe", nodes[0].Attributes["FileName"].Value);
            }
            // When newest equals the configured version, the stub's asked < newest test fails and
            // it sends an empty body, which must come back as UpdateNoAvable.
            using (Serve(ConfigurationManager.AppSettings["Version"]))
            {
                Assert.Equal(Common.UpdateNoAvable, new MainForm().GetDownloadXML());
            }
            // The server is closed by now, so the query reaches no listener.
            Assert.Equal(Common.NoConnection, new MainForm().GetDownloadXML());

            // An address with several query parameters comes through as one valid element.
            XmlDocument doc = new XmlDocument();
            // TransformURL is private and reached by reflection; the input holds &amp; because it
            // is XML text, and the parsed attribute must hold a single &, so the output stays
            // escaped.
            doc.LoadXml((string)typeof(MainForm).GetMethod("TransformURL", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new MainForm(),
                new object[] { "<Update NewVersion=\"9.1\" URL=\"http://host/get.exe?a=1&amp;b=2\"/>", Common.FirstUpdate_Tag }));
            Assert.Equal("http://host/get.exe?a=1&b=2", doc.DocumentElement.Attributes["DownloadUrl"].Value);
        }

        [Fact]
        public void DownloadStoresTheSetupAndRecordsIt()
        {
            using (Serve("9.1"))
            {
                Assert.True(NewDownload(UpdateNodes()).DownloadFiles());
            }
            // Checked after the server is closed, so the file and its record must be written by
            // the time DownloadFiles returns.
            Assert.Equal(File.ReadAllBytes(SetupFile), File.ReadAllBytes(DownloadedFile));
            Assert.Equal("1000/1000", m_progress[m_progress.Count - 1]);
            SetupVersion recorded = new SetupVersion(Path.Combine(Common.GetFirstUpdatePath(), Common.FirstUpdateVersion_XML));
            Assert.Equal(new FileInfo(SetupFile).Length.ToString(), recorded.Size);
            Assert.Equal("Setup.exe", recorded.Filename);
            // The stub sends Last-Modified in the "R" format, which drops fractions of a second;
            // the default ToString also shows only whole seconds, so the two values can match.
            Assert.Equal(File.GetLastWriteTimeUtc(SetupFile).ToLocalTime().ToString(), recorded.LastModify);
        }

        [Fact]
        public void DownloadResumesACutShortFile()
        {
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            // The stub server prints every request, with its Range header, to the console; the log
            // captures that to prove a resume was asked for, and finally restores the console.
            Console.SetOut(log);
            try
            {
                using (Serve("9.1"))
                {
                    XmlNodeList nodes = UpdateNodes();
                    Assert.True(NewDownload(nodes).DownloadFiles());
                    using (FileStream file = File.OpenWrite(DownloadedFile))
                    {
                        // Truncating the finished file to 1000 bytes stands for a download cut
                        // short, so the next run should resume at byte 1000.
                        file.SetLength(1000);
                    }
                    Assert.True(NewDownload(nodes).DownloadFiles());
                    Assert.Contains("Range: bytes=1000-", log.ToString());
                    Assert.Equal(File.ReadAllBytes(SetupFile), File.ReadAllBytes(DownloadedFile));

                    m_progress.Clear();
                    Assert.True(NewDownload(nodes).DownloadFiles());
                    // With a complete file and a matching record, the run must report progress
                    // exactly once, as 100/100.
                    Assert.Equal(new[] { "100/100" }, m_progress);

                    // A file of another version, or one whose record can't be read, is downloaded anew.
                    string xml = Path.Combine(Common.GetFirstUpdatePath(), Common.FirstUpdateVersion_XML);
                    // The first record gives a size of 10000 and an empty LastModify, and the
                    // second is an empty file that cannot be parsed; a resume at byte 10000 would
                    // keep the 10000 zero bytes, so only a fresh download passes.
                    foreach (string record in new[] { "<LocalVersionInfos><VersionInfo><Setup Size=\"10000\" FileName=\"Setup.exe\" LastModify=\"\"/></VersionInfo></LocalVersionInfos>", "" })
                    {
                        File.WriteAllBytes(DownloadedFile, new byte[10000]);
                        File.WriteAllText(xml, record);
                        Assert.True(NewDownload(nodes).DownloadFiles());
                        Assert.Equal(File.ReadAllBytes(SetupFile), File.ReadAllBytes(DownloadedFile));
                    }

                    // A complete first file does not end the list, and an entry without an address is dropped.
                    XmlNode empty = nodes[0].CloneNode(true);
                    empty.Attributes["DownloadUrl"].Value = "";
                    XmlNode second = nodes[0].CloneNode(true);
                    second.Attributes["FileName"].Value = "Setup2.exe";
                    nodes[0].ParentNode.AppendChild(empty);
                    nodes[0].ParentNode.AppendChild(second);
                    Assert.True(NewDownload(nodes).DownloadFiles());
                    Assert.Equal(File.ReadAllBytes(SetupFile), File.ReadAllBytes(Path.Combine(Common.GetFirstUpdatePath(), "Setup2.exe")));
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void DownloadOfAMissingFileFails()
        {
            using (Serve("9.1"))
            {
                XmlNodeList nodes = UpdateNodes();
                // The stub answers 404 for any path other than the setup file's name.
                nodes[0].Attributes["DownloadUrl"].Value = nodes[0].Attributes["DownloadUrl"].Value.Replace("Setup.exe", "Missing.exe");
                Download download = NewDownload(nodes);
                Assert.False(download.DownloadFiles());
                // The failure must be reported with the DownloadFail text from the settings.
                Assert.Equal(ConfigurationManager.AppSettings["DownloadFail"], download.ErrorMessage);
            }
        }

        [Fact]
        public void ProgramDownloadsAndStartsTheSetup()
        {
            string program = Path.Combine(Folder, Common.RunProgramName);
            // The title file is deleted first, so reading it afterwards proves that this run wrote
            // it.
            string setupTitle = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Common.Company, Common.Product, "SetupTitle.txt");
            File.Delete(setupTitle);
            using (Serve("9.1"))
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\"") { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(60000));
            }
            // The Setup stub writes SetupRan.txt beside itself, so finding it in the first-update
            // folder shows that the setup was started from there.
            Assert.True(File.Exists(Path.Combine(Common.GetFirstUpdatePath(), "SetupRan.txt")));
            // Path.Combine does not normalise "..", so the recorded title must hold this exact
            // unresolved path.
            Assert.Equal(Path.Combine(Folder, "..\\Setup.exe"), File.ReadAllText(setupTitle));
        }

        [Fact]
        public void CancelAsksBeforeItStopsTheDownload()
        {
            // No must keep the form open and let the worker go on; Yes must let the form close and
            // stop the worker.
            foreach (DialogResult answer in new[] { DialogResult.No, DialogResult.Yes })
            {
                // The worker is waiting, as it does in Invoke, when Cancel suspends it.
                ManualResetEvent waiting = new ManualResetEvent(false);
                bool wentOn = false;
                // wentOn is set only if the worker gets past WaitOne after the event is set.
                Thread worker = new Thread(() => { waiting.WaitOne(); wentOn = true; }) { IsBackground = true };
                worker.Start();
                // Spins until the worker is blocked, so the closing handler finds a waiting
                // thread.
                SpinWait.SpinUntil(() => (worker.ThreadState & System.Threading.ThreadState.WaitSleepJoin) != 0);
                MainForm form = new MainForm();
                // The worker is put into the private field that the closing handler reads.
                typeof(MainForm).GetField("m_currentThread", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, worker);

                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
                // A WinForms Timer ticks only while a message loop runs, here the one of the modal
                // prompt; the tick answers the newest open form and stops the timer, so it fires
                // only once.
                timer.Tick += delegate { timer.Stop(); Application.OpenForms[Application.OpenForms.Count - 1].DialogResult = answer; };
                timer.Start();
                FormClosingEventArgs closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
                typeof(MainForm).GetMethod("MainForm_FormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, closing });

                // The close is cancelled only for No.
                Assert.Equal(answer == DialogResult.No, closing.Cancel);
                waiting.Set();
                Assert.True(worker.Join(5000));
                // Either way the worker must end within five seconds, and with Yes it must end
                // without reaching wentOn = true.
                Assert.Equal(answer == DialogResult.No, wentOn);
            }
        }

        [Fact]
        public void VersionXmlWithoutSetupIsWrittenAnew()
        {
            string xml = Path.Combine(Common.GetFirstUpdatePath(), Common.FirstUpdateVersion_XML);
            File.WriteAllText(xml, "<LocalVersionInfos><VersionInfo /></LocalVersionInfos>");
            // The record has a VersionInfo without a Setup element, and UpdateVersionXML must
            // still add one holding the given strings unchanged.
            Common.UpdateVersionXML("42", "01/02/2026 03:04:05", "Setup.exe");
            SetupVersion recorded = new SetupVersion(xml);
            Assert.Equal("42", recorded.Size);
            Assert.Equal("Setup.exe", recorded.Filename);
            Assert.Equal("01/02/2026 03:04:05", recorded.LastModify);
        }
    }
}
