// Stand-in for the cloud logging service (CLS): an HTTP server on 127.0.0.1 that takes the client's form posts, keeps them and answers as the service does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CloudLoggingService
{
    /// <summary>
    /// Reached as an HTTP proxy: the client keeps its configured service URL and the request line
    /// carries it. A post that holds every field the service needs is answered
    /// "Status Tracking Succeeded", any other with 400.
    /// </summary>
    public sealed class CloudLoggingServer : IDisposable
    {
        private static readonly string[] RequiredFields = { "appname", "appcontext", "message", "messagetype", "token", "tid" };

        private readonly TcpListener listener;
        private readonly List<LoggedPost> posts = new List<LoggedPost>();

        private CloudLoggingServer()
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>Starts the server on a free port.</summary>
        public static CloudLoggingServer Start()
        {
            return new CloudLoggingServer();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public string ProxyAddress { get { return "http://127.0.0.1:" + Port + "/"; } }

        /// <summary>The posts received so far, in order of arrival.</summary>
        public IList<LoggedPost> Posts
        {
            get { lock (posts) { return posts.ToList(); } }
        }

        /// <summary>
        /// Points this process's HTTP proxy at the server the way the machine would: sets the
        /// http_proxy variable and has the framework read it again.
        /// </summary>
        public void UseAsHttpProxy()
        {
            Environment.SetEnvironmentVariable("http_proxy", ProxyAddress);
            WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(_ => Serve(client));
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    string[] head = ReadHead(stream);
                    string[] requestLine = head[0].Split(' ');
                    Dictionary<string, string> headers = head.Skip(1)
                        .Select(h => h.Split(new[] { ':' }, 2))
                        .Where(h => h.Length == 2)
                        .GroupBy(h => h[0].Trim(), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);

                    string value;
                    if (headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                    {
                        Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                    }
                    int length = headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0;
                    string body = Encoding.ASCII.GetString(ReadExactly(stream, length));

                    var post = new LoggedPost(requestLine[0], requestLine.Length > 1 ? requestLine[1] : string.Empty,
                        headers.TryGetValue("Content-Type", out value) ? value : null, body);
                    Answer(stream, Check(post));
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        private string Check(LoggedPost post)
        {
            if (post.Method != "POST")
            {
                return "405 Method Not Allowed";
            }
            if (post.ContentType == null || !post.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
            {
                return "415 Unsupported Media Type";
            }
            string missing = RequiredFields.FirstOrDefault(f => string.IsNullOrEmpty(post.Field(f)));
            if (missing != null)
            {
                return "400 Bad Request";
            }
            lock (posts)
            {
                posts.Add(post);
            }
            return null;
        }

        private static void Answer(Stream stream, string error)
        {
            string body = error == null ? "Status Tracking Succeeded" : "Status Tracking Failed: " + error;
            Write(stream, string.Format("HTTP/1.1 {0}\r\nContent-Type: text/plain\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n{2}",
                error ?? "200 OK", body.Length, body));
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        private static string[] ReadHead(Stream stream)
        {
            var head = new List<byte>();
            while (head.Count < 4 || !(head[head.Count - 4] == '\r' && head[head.Count - 3] == '\n' && head[head.Count - 2] == '\r' && head[head.Count - 1] == '\n'))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("Connection closed before the request head ended.");
                }
                head.Add((byte)b);
            }
            return Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static byte[] ReadExactly(Stream stream, int length)
        {
            var buffer = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = stream.Read(buffer, read, length - read);
                if (n <= 0)
                {
                    throw new IOException("Connection closed before the body ended.");
                }
                read += n;
            }
            return buffer;
        }
    }

    /// <summary>One form post as the service received it.</summary>
    public sealed class LoggedPost
    {
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>();

        internal LoggedPost(string method, string target, string contentType, string body)
        {
            Method = method;
            Target = target;
            ContentType = contentType;
            Body = body;
            foreach (string pair in body.Split('&').Where(p => p.Length > 0))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                string fieldValue = WebUtility.UrlDecode(parts.Length > 1 ? parts[1] : string.Empty);
                fields[WebUtility.UrlDecode(parts[0])] = fieldValue.Length >= 2 && fieldValue[0] == '"' && fieldValue[fieldValue.Length - 1] == '"'
                    ? fieldValue.Substring(1, fieldValue.Length - 2) : fieldValue;
            }
        }

        public string Method { get; private set; }

        /// <summary>The request target: the service URL the client was configured with.</summary>
        public string Target { get; private set; }

        public string ContentType { get; private set; }

        /// <summary>The form body as sent (ASCII).</summary>
        public string Body { get; private set; }

        public IDictionary<string, string> Fields { get { return fields; } }

        /// <summary>A field's decoded value without its surrounding quotes, or null.</summary>
        public string Field(string name)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : null;
        }
    }
}
