// Stand-in for the IPP platform client: calls the IPP service (IPPServiceStandIn) over HTTP at the address in ServiceUrl.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Web;
using OAuthHelper;
using SetUp.IPPCommonTypes;

namespace SetUp.IPPAPIs
{
    public class IPPAPIsConsumer
    {
        /// <summary>Where the IPP service answers, e.g. http://127.0.0.1:port/ (set by the host, a test or the example).</summary>
        public static string ServiceUrl { get; set; }

        private readonly string licenseKey;
        private readonly string productId;

        public IPPAPIsConsumer(string licenseKey, string productId)
        {
            this.licenseKey = licenseKey;
            this.productId = productId;
        }

        public OAuthCredentials OAuthTokens { get; set; }

        public bool PingIPP()
        {
            try
            {
                return Call("GET", "ping", null)["status"] == "ok";
            }
            catch (WebException)
            {
                return false;
            }
        }

        public bool DoesUserExists(string userID)
        {
            return Call("GET", "users?id=" + HttpUtility.UrlEncode(userID), null)["exists"] == "true";
        }

        public LoginTokens Login(string userID, string password)
        {
            return ReadTokens(Call("POST", "login", Form("user", userID, "password", password)));
        }

        public LoginTokens RegisterIPPAccount(RegisterIPPAccountRequest request)
        {
            return ReadTokens(Call("POST", "accounts", Form("user", request.UserID, "password", request.Password)));
        }

        public CompanyResponse CreateCompany(CompanyRequest request)
        {
            NameValueCollection reply = Call("POST", "companies", Form("name", request.CompanyName, "sample", request.IsSample ? "true" : "false"));
            return new CompanyResponse { RealmId = reply["realm"] };
        }

        /// <summary>The user the held tokens belong to (asked by the sync-manager stand-in).</summary>
        internal string GetUserId()
        {
            return Call("GET", "me", null)["user"];
        }

        private string Form(params string[] pairs)
        {
            string body = "licenseKey=" + HttpUtility.UrlEncode(licenseKey) + "&productId=" + HttpUtility.UrlEncode(productId);
            for (int i = 0; i < pairs.Length; i += 2)
                body += "&" + pairs[i] + "=" + HttpUtility.UrlEncode(pairs[i + 1]);
            return body;
        }

        private static LoginTokens ReadTokens(NameValueCollection reply)
        {
            return new LoginTokens { OAuthTokens = new OAuthCredentials { AccessKey = reply["oauth_token"], AccessKeySecret = reply["oauth_token_secret"] }, OpaqueToken = reply["opaque_token"] };
        }

        /// <summary>Sends one request; a refusal throws a WebException carrying the service's message.</summary>
        private NameValueCollection Call(string method, string path, string body)
        {
            if (string.IsNullOrEmpty(ServiceUrl))
                throw new WebException("The IPP service address is not set.", WebExceptionStatus.NameResolutionFailure);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(ServiceUrl), path));
            request.Method = method;
            request.Timeout = 10000;
            if (OAuthTokens != null)
                request.Headers[HttpRequestHeader.Authorization] = OAuthTokens.AccessKey + ":" + OAuthTokens.AccessKeySecret;
            try
            {
                if (body != null)
                {
                    request.ContentType = "application/x-www-form-urlencoded";
                    using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                        writer.Write(body);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    return HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    throw new WebException(reader.ReadToEnd(), ex, ex.Status, ex.Response);
            }
        }
    }
}
