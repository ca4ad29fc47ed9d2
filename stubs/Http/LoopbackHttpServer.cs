// The plumbing shared by the HTTP service stand-ins: a listener on a free port of 127.0.0.1 handing each request to the stand-in's answer.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandInHttp
{
    internal class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Action<HttpListenerContext> answer;

        /// <summary>Starts listening at Root ("http://127.0.0.1:port/", a free port) and answers each request on a background thread.</summary>
        public LoopbackHttpServer(Action<HttpListenerContext> answer)
        {
            this.answer = answer;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Root);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Root { get; private set; }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try { answer(context); }
                catch (Exception ex) { Reply(context, 500, "text/plain", ex.Message); }
            }
        }

        /// <summary>Sends the body as UTF-8 and closes the response; a null contentType leaves it unset.</summary>
        public static void Reply(HttpListenerContext context, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            if (contentType != null)
                context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
