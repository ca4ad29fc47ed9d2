// Stand-in for the IPP platform's sign-in and company service: an HTTP server on 127.0.0.1 keeping accounts and tokens in memory and numbering the companies it creates.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Web;
using StandInHttp;

namespace SetUp.IPPAPIs
{
    public class IPPServiceStandIn : IDisposable
    {
        private readonly LoopbackHttpServer server;
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
        private readonly Dictionary<string, string> tokenUsers = new Dictionary<string, string>();
        private long lastRealm = 9130350000000000;

        /// <summary>Starts the service on a free port of 127.0.0.1; Url is what IPPAPIsConsumer.ServiceUrl takes.</summary>
        public IPPServiceStandIn()
        {
            server = new LoopbackHttpServer(Answer);
        }

        public string Url { get { return server.Root; } }

        /// <summary>An account the service knows, as if registered earlier.</summary>
        public void AddAccount(string userID, string password)
        {
            lock (passwords) passwords[userID] = password;
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private void Answer(HttpListenerContext context)
        {
            NameValueCollection form;
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
                form = HttpUtility.ParseQueryString(reader.ReadToEnd());
            string user = form["user"], password = form["password"], tokenUser;
            lock (passwords)
            {
                tokenUsers.TryGetValue(context.Request.Headers["Authorization"] ?? "", out tokenUser);
                switch (context.Request.Url.AbsolutePath.Trim('/'))
                {
                    case "ping":
                        Reply(context, 200, "status=ok");
                        break;
                    case "users":
                        Reply(context, 200, "exists=" + (passwords.ContainsKey(context.Request.QueryString["id"] ?? "") ? "true" : "false"));
                        break;
                    case "login":
                        string known;
                        if (user != null && passwords.TryGetValue(user, out known) && known == password)
                            IssueTokens(context, user);
                        else
                            Reply(context, 401, "Wrong user ID or password.");
                        break;
                    case "accounts":
                        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
                            Reply(context, 400, "A user ID and a password are required.");
                        else if (passwords.ContainsKey(user))
                            Reply(context, 409, "This user ID is already taken.");
                        else
                        {
                            passwords[user] = password;
                            IssueTokens(context, user);
                        }
                        break;
                    case "companies":
                        if (tokenUser == null)
                            Reply(context, 401, "Sign in first.");
                        else
                            Reply(context, 200, "realm=" + (++lastRealm));
                        break;
                    case "me":
                        Reply(context, tokenUser == null ? 401 : 200, tokenUser == null ? "Sign in first." : "user=" + HttpUtility.UrlEncode(tokenUser));
                        break;
                    default:
                        Reply(context, 404, "No such service.");
                        break;
                }
            }
        }

        private void IssueTokens(HttpListenerContext context, string user)
        {
            string key = Guid.NewGuid().ToString("N"), secret = Guid.NewGuid().ToString("N");
            tokenUsers[key + ":" + secret] = user;
            Reply(context, 200, "oauth_token=" + key + "&oauth_token_secret=" + secret + "&opaque_token=" + Guid.NewGuid().ToString("N"));
        }

        private static void Reply(HttpListenerContext context, int status, string text)
        {
            LoopbackHttpServer.Reply(context, status, null, text);
        }
    }
}
