// Stand-in for the product's version and download server, which can't be had here.
// It answers the updater's version query with an <Update> element when the product id matches
// and the asked version is older than the newest, and serves the setup file, resuming from a
// "Range: bytes=N-" header. Usage: UpdateServer.exe PREFIX PID NEWEST_VERSION SETUP_FILE
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SelbeRex.Stubs
{
    public class UpdateServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_pid;
        private readonly Version m_newest;
        private readonly string m_file;

        public UpdateServer(string prefix, string pid, string newest, string file)
        {
            m_listener.Prefixes.Add(prefix);
            m_pid = pid;
            m_newest = new Version(newest);
            m_file = file;
            m_listener.Start();
            m_listener.BeginGetContext(OnContext, null);
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = m_listener.EndGetContext(result);
                m_listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return; // the listener was closed
            }
            try
            {
                Answer(context.Request, context.Response);
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort(); // the client went away
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string range = request.Headers["Range"];
            Console.WriteLine("{0} {1}{2}", request.HttpMethod, request.RawUrl, range == null ? "" : " Range: " + range);
            string name = Path.GetFileName(m_file);

            if (request.Url.AbsolutePath == "/")
            {
                Version asked;
                string body = "";
                if (request.QueryString["PID"] == m_pid && Version.TryParse(request.QueryString["Version"], out asked) && asked < m_newest)
                {
                    body = String.Format("<Update NewVersion=\"{0}\" URL=\"http://{1}/{2}\"/>", m_newest, request.Url.Authority, Uri.EscapeDataString(name));
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else if (Uri.UnescapeDataString(request.Url.AbsolutePath) == "/" + name)
            {
                using (FileStream file = File.OpenRead(m_file))
                {
                    long from = 0;
                    if (range != null && range.StartsWith("bytes=") && range.EndsWith("-") && long.TryParse(range.Substring(6, range.Length - 7), out from) && from < file.Length)
                    {
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", String.Format("bytes {0}-{1}/{2}", from, file.Length - 1, file.Length));
                    }
                    else
                    {
                        from = 0;
                    }
                    response.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(m_file).ToString("R"));
                    response.ContentLength64 = file.Length - from;
                    file.Seek(from, SeekOrigin.Begin);
                    file.CopyTo(response.OutputStream);
                }
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Usage: UpdateServer.exe PREFIX PID NEWEST_VERSION SETUP_FILE");
                return 1;
            }
            using (new UpdateServer(args[0], args[1], args[2], args[3]))
            {
                Console.WriteLine("Serving {0} as version {1} of {2} on {3}", args[3], args[2], args[1], args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
