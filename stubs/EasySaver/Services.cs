// Stand-ins for the purchasing center's product search service and shopping-cart service: HTTP servers on 127.0.0.1 (a free port) that answer from what they are sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using KeteraResponse;
using StandInHttp;

namespace EasySaver.Stubs
{
    public abstract class LoopbackService : IDisposable
    {
        private readonly LoopbackHttpServer _server;

        public string Url { get; }

        protected LoopbackService(string path)
        {
            _server = new LoopbackHttpServer(Serve);
            Url = _server.Root + path;
        }

        private void Serve(HttpListenerContext context)
        {
            int status = 200;
            string reply;
            try
            {
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                reply = Answer(XDocument.Parse(body).Root);
            }
            catch (Exception e)
            {
                status = 400;
                reply = new XElement("error", e.Message).ToString();
            }
            LoopbackHttpServer.Reply(context, status, "application/xml", reply);
        }

        protected abstract string Answer(XElement request);

        public void Dispose() => _server.Dispose();
    }

    /// <summary>
    /// Searches its catalogue for the text of each query's Match and replies, per query, with the
    /// products whose title holds it.
    /// </summary>
    public class SearchService : LoopbackService
    {
        private readonly (string id, string title, string listPrice, string salePrice)[] _catalogue;

        public SearchService(params (string id, string title, string listPrice, string salePrice)[] catalogue) : base("search-service/service")
        {
            _catalogue = catalogue;
        }

        protected override string Answer(XElement request)
        {
            var replies = new QueryResponses { responses = new List<Response>() };
            foreach (XElement query in request.Elements("Query"))
            {
                var started = DateTime.UtcNow;
                string text = query.Descendants("Match").Select(m => m.Value).FirstOrDefault() ?? "";
                var found = _catalogue.Where(p => p.title.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(p => new Match { field = new List<Field>
                    {
                        new Field { field = "item_id", Value = p.id },
                        new Field { field = "item_title", Value = p.title },
                        new Field { field = "item_list_price", Value = p.listPrice },
                        new Field { field = "item_sale_price", Value = p.salePrice },
                    } }).ToList();
                replies.responses.Add(new Response
                {
                    queryID = (string)query.Attribute("queryID"),
                    summary = new List<Summary> { new Summary
                    {
                        timing = new List<Timing> { new Timing { timestamp = started.ToString("o"), queryDurationMS = ((int)(DateTime.UtcNow - started).TotalMilliseconds).ToString() } },
                        matching = new List<Matching> { new Matching { matchesReturned = found.Count.ToString(), totalMatches = found.Count.ToString() } },
                    } },
                    // No products: an empty matches entry.
                    matches = new List<Matches> { new Matches { match = found.Count > 0 ? found : null } },
                });
            }
            var writer = new StringWriter();
            new XmlSerializer(typeof(QueryResponses)).Serialize(writer, replies);
            return writer.ToString();
        }
    }

    /// <summary>
    /// Keeps the items posted to each cart and replies with the cart's item count.
    /// </summary>
    public class CartService : LoopbackService
    {
        public readonly Dictionary<string, List<XElement>> Carts = new Dictionary<string, List<XElement>>();

        public CartService() : base("qbpc/services/shoppingcart") { }

        protected override string Answer(XElement cart)
        {
            lock (Carts)
            {
                string id = (string)cart.Element("cartId");
                if (!Carts.ContainsKey(id))
                    Carts[id] = new List<XElement>();
                Carts[id].AddRange(cart.Elements("Item"));
                return new XElement("AddToCartResponse", new XElement("cartcount", Carts[id].Count)).ToString();
            }
        }
    }

    /// <summary>
    /// What the host stand-in (qbhost.c) was sent: the lines of the file named by QBPC_HOST_LOG.
    /// </summary>
    public static class HostLog
    {
        public static string Start()
        {
            string path = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("QBPC_HOST_LOG", path);
            return path;
        }

        /// <summary>Waits up to 30 s for the first line that starts with the command.</summary>
        public static string WaitFor(string path, string command)
        {
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                string line = File.ReadAllLines(path, Encoding.UTF8).FirstOrDefault(l => l.StartsWith(command + " "));
                if (line != null)
                    return line;
            }
            return null;
        }
    }
}
