// Stand-in HTTP plumbing shared by the banknote acceptor and update server stand-ins; not any vendor's software.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace TerminalServers
{
    /// <summary>
    /// An HttpListener on 127.0.0.1:port whose accept loop runs on a background thread; each
    /// request is handled on the thread pool.
    /// </summary>
    public abstract class HttpStubServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> requests = new List<string>();

        /// <summary>
        /// Requests so far, as "METHOD path body".
        /// </summary>
        public string[] GetRequests()
        {
            lock (requests)
            {
                return requests.ToArray();
            }
        }

        public void Stop()
        {
            if (listener.IsListening)
            {
                listener.Stop();
            }
            listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        protected void Listen(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "http:" + port }.Start();
        }

        protected abstract void Handle(HttpListenerRequest request, HttpListenerResponse response, string body);

        protected static void Reply(HttpListenerResponse response, int status, string contentType, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        protected static void Reply(HttpListenerResponse response, int status, JObject json)
        {
            Reply(response, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToString(Formatting.None)));
        }

        private void AcceptLoop()
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
                catch (Exception)
                {
                    // Stopped, or a broken request.
                }
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var line = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body;
                lock (requests)
                {
                    requests.Add(line);
                }
                Program.Log("http <- " + line);
                Handle(context.Request, context.Response, body);
                Program.Log("http -> " + context.Response.StatusCode);
            }
            catch (Exception ex)
            {
                Program.Log("http error: " + ex.Message);
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client went away.
                }
            }
        }
    }
}
