// Stand-in for the IPP platform services the program calls (the sign-in pages and OAuth tokens, account entitlements,
// billing status, hosted tables, expressions): a small HTTP server on 127.0.0.1 at a free port, started by a test or
// by stubs/IppService, which sets IPP_SERVICE_URL so the SDK stand-in's URLs point at it. Nobody is subscribed until
// the caller's own SetPlan says so; the plan pages show the plan and change nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using Intuit.CynoRen.IPPTypes;
using OAuthHelper;
using OnlineBackup.Utilities;
using StandInHttp;
using static StandInHttp.LoopbackHttpServer;

namespace OnlineBackup.StandIns
{
    public class IppServiceStandIn : IDisposable
    {
        /// <summary>A subscription the caller granted: plan name, the app (dbid) and realm it is bound to.</summary>
        public class Plan
        {
            public string PlanName;
            public string AppId;
            public string RealmId;
            public bool Active = true;
            public DateTime Expires = DateTime.Today.AddYears(1);
        }

        private readonly LoopbackHttpServer m_server;
        private readonly string m_previousUrl;
        private readonly object m_lock = new object();
        private readonly Dictionary<string, string> m_expressions = new Dictionary<string, string>();
        private readonly Dictionary<string, List<Intuit.Platform.Client.Core.Record>> m_tables = new Dictionary<string, List<Intuit.Platform.Client.Core.Record>>();
        private readonly Dictionary<string, string> m_passwords = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_dbids = new Dictionary<string, string>();
        // request tokens this server issued, with the verifier autogrant gave each (null until then)
        private readonly Dictionary<string, string> m_verifiers = new Dictionary<string, string>();
        private Plan m_plan;

        public string BaseUrl { get; private set; }

        public IppServiceStandIn()
        {
            m_server = new LoopbackHttpServer(Answer);
            BaseUrl = m_server.Root.TrimEnd('/');
            m_previousUrl = Environment.GetEnvironmentVariable(OAuthSettings.BaseUrlVariable);
            Environment.SetEnvironmentVariable(OAuthSettings.BaseUrlVariable, BaseUrl);
        }

        /// <summary>Grants (or with null, withdraws) the user's subscription.</summary>
        public void SetPlan(Plan plan)
        {
            lock (m_lock) m_plan = plan;
        }

        /// <summary>Adds an account that the landing page's sign-in form accepts.</summary>
        public void AddAccount(string user, string password)
        {
            lock (m_lock) m_passwords[user] = password;
        }

        /// <summary>Sets the text the expression service answers for a name.</summary>
        public void SetExpression(string name, string expression)
        {
            lock (m_lock) m_expressions[name] = expression;
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            Plan plan;
            lock (m_lock) plan = m_plan;

            // Any caller gets a request token here, with no consumer key, signature or
            // oauth_callback checked. The reply also lacks the oauth_callback_confirmed=true pair
            // that an OAuth 1.0a provider must return with a request token. The token secret is
            // generated but not stored.
            if (path == "/oauth/request_token")
            {
                string token = Guid.NewGuid().ToString("N");
                lock (m_lock) m_verifiers[token] = null;
                Reply(context, 200, "text/plain", "oauth_token=" + token + "&oauth_token_secret=" + Guid.NewGuid().ToString("N"));
            }
            else if (path == "/oauth/access_token")
            {
                // Only the token and verifier are matched. An OAuth 1.0a provider also checks the
                // request's signature, made with the consumer secret and the request token's
                // secret, and this stub keeps no such secret to check against.
                string token = request.QueryString["oauth_token"] ?? "", verifier = request.QueryString["oauth_verifier"];
                bool granted;
                lock (m_lock)
                {
                    granted = m_verifiers.TryGetValue(token, out string given) && given != null && given == verifier;
                    if (granted)
                        m_verifiers.Remove(token);
                }
                if (!granted)
                    Reply(context, 401, "text/plain", "verifier not granted for this token");
                else
                    Reply(context, 200, "text/plain", "oauth_token=" + Guid.NewGuid().ToString("N") + "&oauth_token_secret=" + Guid.NewGuid().ToString("N"));
            }
            else if (path == "/appcenter/landing")
            {
                Page(context, "Sign in", SignInForm);
            }
            else if (path == "/appcenter/signin")
            {
                var form = System.Web.HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                string user = form["user"] ?? "", password, dbid = null;
                lock (m_lock)
                {
                    if (m_passwords.TryGetValue(user, out password) && password == form["password"] && !m_dbids.TryGetValue(user, out dbid))
                        m_dbids[user] = dbid = Guid.NewGuid().ToString("N").Substring(0, 9);
                }
                if (dbid == null)
                    Page(context, "Sign in", "<p>Wrong user ID or password.</p>" + SignInForm);
                else
                    Page(context, "Signed in", "<p>Loading your application...</p><iframe src=\"/db/" + dbid + "/olbu.html\"></iframe>");
            }
            else if (path.StartsWith("/db/") && path.EndsWith("/olbu.html"))
            {
                Page(context, "Online backup", "<p>Online backup is ready for this company.</p>");
            }
            else if (path == "/appcenter/autogrant")
            {
                // shown in the sign-in browser, which reads the result and verifier from the page's text
                string token = request.QueryString["oauth_token"] ?? "", verifier = Guid.NewGuid().ToString("N");
                bool issued;
                lock (m_lock)
                {
                    issued = m_verifiers.ContainsKey(token);
                    if (issued)
                        m_verifiers[token] = verifier;
                }
                Reply(context, 200, "text/html", issued ? "{\"result\":\"ok\",\"verifier\":\"" + verifier + "\"}" : "{\"result\":\"error\",\"message\":\"unknown request token\"}");
            }
            else if (path == "/appcenter/changeplan" || path == "/appcenter/manageaccount")
            {
                Page(context, "Your plan", "<p>Company: " + WebUtility.HtmlEncode(request.QueryString["dbid"] ?? "") + "</p><p>Plan: " +
                    (plan == null ? "none" : WebUtility.HtmlEncode(plan.PlanName)) + "</p>");
            }
            else if (path.EndsWith("/api/v1/Account/Entitlements") || path.EndsWith("/api/v1/Account/EntitlementsByLicense"))
            {
                var response = new EntitlementsResponse { Applications = new Application[0] };
                if (plan != null)
                {
                    response.Applications = new[] { new Application {
                        MasterAppId = IdpIppApp.MasterAppId, AppId = plan.AppId, RealmId = plan.RealmId,
                        SubscriptionActive = plan.Active, SubscriptionExpirationDate = plan.Expires } };
                }
                var xml = new StringWriter();
                new XmlSerializer(typeof(EntitlementsResponse)).Serialize(xml, response);
                Reply(context, 200, "application/xml", xml.ToString());
            }
            else if (path.EndsWith("/api/v1/Account/Billing"))
            {
                // ErrorCode 100: no plan exists for this user (the service's "not subscribed" answer)
                Reply(context, 200, "application/xml", plan == null
                    ? "<Billing><ErrorCode>100</ErrorCode><ErrorMessage>No plan</ErrorMessage></Billing>"
                    : "<Billing><ErrorCode>0</ErrorCode><Status>" + (plan.Active ? "OK" : "EXPIRED") + "</Status><PlanName>" +
                      System.Security.SecurityElement.Escape(plan.PlanName) + "</PlanName></Billing>");
            }
            else if (path.Contains("/api/v1/Expressions/"))
            {
                string expression;
                lock (m_lock) m_expressions.TryGetValue(Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1)), out expression);
                Reply(context, expression == null ? 404 : 200, "text/plain", expression ?? "");
            }
            else if (path.EndsWith("/api/v1/Account/Logout") || path.EndsWith("/api/v1/Logs"))
            {
                Reply(context, 200, "text/plain", "");
            }
            else if (path == "/user")
            {
                Reply(context, 200, "application/xml", plan == null ? "<users/>" : "<users><user login=\"user\" email=\"user@example.com\" firstName=\"\" lastName=\"\"/></users>");
            }
            else if (path.StartsWith("/db/"))
            {
                AnswerTable(context, Uri.UnescapeDataString(path.Substring(4)));
            }
            else
            {
                Reply(context, 404, "text/plain", "no such service");
            }
        }

        private const string SignInForm = "<form method=\"post\" action=\"/appcenter/signin\"><p>User ID <input name=\"user\"></p>" +
            "<p>Password <input name=\"password\" type=\"password\"></p><input type=\"submit\" value=\"Sign In\"></form>";

        private static void Page(HttpListenerContext context, string title, string body)
        {
            Reply(context, 200, "text/html", "<html><head><title>" + title + "</title></head><body>" + body + "</body></html>");
        }

        /// <summary>Hosted tables: GET ?fid=&amp;value= finds records, POST adds or updates one.</summary>
        private void AnswerTable(HttpListenerContext context, string table)
        {
            var sb = new StringBuilder("<records>");
            lock (m_lock)
            {
                if (!m_tables.TryGetValue(table, out var records))
                    m_tables[table] = records = new List<Intuit.Platform.Client.Core.Record>();
                if (context.Request.HttpMethod == "POST")
                {
                    var doc = new System.Xml.XmlDocument();
                    doc.Load(context.Request.InputStream);
                    var posted = Intuit.Platform.Client.Core.Record.FromXml((System.Xml.XmlElement)doc.SelectSingleNode("//record"));
                    string rid = posted.RecordId;
                    var record = records.FirstOrDefault(r => r.RecordId == rid && rid.Length > 0);
                    if (record == null)
                        records.Add(record = new Intuit.Platform.Client.Core.Record { RecordId = (records.Count + 1).ToString() });
                    foreach (var f in posted.Fields)
                        record.SetFieldValueById(f.Key, f.Value);
                    sb.Append(record.ToXml());
                }
                else
                {
                    string fid = context.Request.QueryString["fid"], value = context.Request.QueryString["value"];
                    foreach (var record in records.Where(r => fid == null || r.GetFieldValueById(fid) == value))
                        sb.Append(record.ToXml());
                }
            }
            Reply(context, 200, "application/xml", sb.Append("</records>").ToString());
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(OAuthSettings.BaseUrlVariable, m_previousUrl);
            m_server.Dispose();
        }
    }
}
