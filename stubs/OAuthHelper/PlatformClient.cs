// Stand-in for the IPP platform client SDK (Intuit.Platform.Client.OAuth/Core): key store, request authorization,
// the platform host, the session context (current user, hosted tables as records) and its record sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Intuit.Platform.Client.OAuth;

namespace Intuit.Platform.Client.OAuth
{
    public interface IOAuthUrls
    {
        string AccessTokenUrl { get; }
        string AuthorizeRequestUrl { get; }
        string DynamicKeyRetrievalUrl { get; }
        string RequestTokenUrl { get; }
    }

    public interface IOAuthKeyStore
    {
        string AccessToken { get; set; }
        string AccessTokenSecret { get; set; }
        string ConsumerKey { get; set; }
        string ConsumerSecret { get; set; }
        string ParentConsumerKey { get; set; }
    }

    public class SimpleKeyStore : IOAuthKeyStore
    {
        public string AccessToken { get; set; }
        public string AccessTokenSecret { get; set; }
        public string ConsumerKey { get; set; }
        public string ConsumerSecret { get; set; }
        public string ParentConsumerKey { get; set; }
    }

    /// <summary>Authorizes requests with the key store's access token (the stand-in server checks no signature).</summary>
    public class OAuthConnector
    {
        private readonly IOAuthUrls m_urls;
        private readonly IOAuthKeyStore m_keys;

        public OAuthConnector(IOAuthUrls urls, IOAuthKeyStore keys)
        {
            m_urls = urls;
            m_keys = keys;
        }

        public IOAuthUrls Urls { get { return m_urls; } }

        /// <summary>
        /// In this stub, only the key store's access token goes into the header and the body
        /// argument is never read. Under OAuth 1.0, a request authorized through this header also
        /// carries the consumer key, a nonce, a timestamp, the signature method and a signature
        /// computed over the request, and this stub sends none of these.
        /// </summary>
        public void Authorize(HttpWebRequest request, string body)
        {
            request.Headers["Authorization"] = "OAuth oauth_token=\"" + Uri.EscapeDataString(m_keys.AccessToken ?? "") + "\"";
        }

        /// <summary>
        /// This stub appends only oauth_token to the URL, with "?" when the URI has no query and
        /// "&amp;" otherwise. Under OAuth 1.0, query-string authorization also carries the consumer
        /// key, nonce, timestamp and signature parameters, and this stub sends none of these.
        /// </summary>
        public string GetAuthQueryParamsForGET(Uri uri)
        {
            return uri.AbsoluteUri + (string.IsNullOrEmpty(uri.Query) ? "?" : "&") + "oauth_token=" + Uri.EscapeDataString(m_keys.AccessToken ?? "");
        }
    }
}

namespace Intuit.Platform.Client.Core
{
    public interface IPlatformHost
    {
        string BaseUrl { get; }
    }

    public class PlatformHost : IPlatformHost
    {
        public PlatformHost(string baseUrl) { BaseUrl = baseUrl; }
        public string BaseUrl { get; private set; }
    }

    public class UserInfo
    {
        public string Login { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class Record
    {
        private readonly Dictionary<string, string> m_fields = new Dictionary<string, string>();

        public string RecordId { get; set; }

        public string GetFieldValueById(string fieldId)
        {
            m_fields.TryGetValue(fieldId, out string value);
            return value;
        }

        public void SetFieldValueById(string fieldId, string value)
        {
            m_fields[fieldId] = value;
        }

        public IDictionary<string, string> Fields { get { return m_fields; } }

        /// <summary>The record as the hosted tables send it: &lt;record rid=".."&gt;&lt;f id=".."&gt;value&lt;/f&gt;...&lt;/record&gt;.</summary>
        public string ToXml()
        {
            var sb = new StringBuilder("<record rid=\"" + Escape(RecordId) + "\">");
            foreach (var kv in m_fields) sb.Append("<f id=\"" + Escape(kv.Key) + "\">" + Escape(kv.Value) + "</f>");
            return sb.Append("</record>").ToString();
        }

        public static Record FromXml(XmlElement element)
        {
            var record = new Record { RecordId = element.GetAttribute("rid") };
            foreach (XmlElement f in element.SelectNodes("f")) record.SetFieldValueById(f.GetAttribute("id"), f.InnerText);
            return record;
        }

        private static string Escape(string s) { return System.Security.SecurityElement.Escape(s ?? ""); }
    }

    public class RecordSet : List<Record>
    {
    }

    /// <summary>
    /// A signed session with the platform host: the current user and the hosted tables, read and written as
    /// XML through {host}/db/{table}.
    /// </summary>
    public class PlatformSessionContext
    {
        public string AppToken { get; set; }
        public OAuthConnector RequestAuthorizer { get; set; }
        public IPlatformHost Host { get; set; }

        public List<UserInfo> GetCurrentUserInfo()
        {
            var users = new List<UserInfo>();
            foreach (XmlElement e in Send("GET", "/user", null).SelectNodes("//user"))
            {
                users.Add(new UserInfo { Login = e.GetAttribute("login"), Email = e.GetAttribute("email"), FirstName = e.GetAttribute("firstName"), LastName = e.GetAttribute("lastName") });
            }
            return users;
        }

        /// <summary>Records of a table whose field keyFieldId equals keyValue.</summary>
        public RecordSet DoQuery(string table, string keyFieldId, string keyValue)
        {
            var set = new RecordSet();
            XmlDocument doc = Send("GET", "/db/" + Uri.EscapeDataString(table) + "?fid=" + Uri.EscapeDataString(keyFieldId) + "&value=" + Uri.EscapeDataString(keyValue ?? ""), null);
            foreach (XmlElement r in doc.SelectNodes("//record")) set.Add(Record.FromXml(r));
            return set;
        }

        /// <summary>Adds a record (RecordId empty) or updates it; returns the record id.</summary>
        public string SaveRecord(string table, Record record)
        {
            XmlDocument doc = Send("POST", "/db/" + Uri.EscapeDataString(table), record.ToXml());
            record.RecordId = ((XmlElement)doc.SelectSingleNode("//record")).GetAttribute("rid");
            return record.RecordId;
        }

        private XmlDocument Send(string method, string path, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(Host.BaseUrl + path);
            request.Method = method;
            request.ContentType = "application/xml";
            request.Headers["X-AppToken"] = AppToken ?? "";
            if (RequestAuthorizer != null) RequestAuthorizer.Authorize(request, body);
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            var doc = new XmlDocument();
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream s = response.GetResponseStream())
            {
                doc.Load(s);
            }
            return doc;
        }
    }
}
