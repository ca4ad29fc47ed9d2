// Stand-in for the OAuth SDK's credential holder: the access and consumer keys, kept as a query string "name=value&...".
using System;
using System.Collections.Generic;

namespace OAuthHelper
{
    public class OAuthCredentials
    {
        public string AccessKey { get; set; }
        public string AccessKeySecret { get; set; }
        public string ConsumerKey { get; set; }
        public string ConsumerKeySecret { get; set; }

        public bool IsEmpty() => string.IsNullOrEmpty(AccessKey) || string.IsNullOrEmpty(AccessKeySecret);

        public static OAuthCredentials ParseCredentials(string token)
        {
            var values = new Dictionary<string, string>();
            foreach (string pair in (token ?? string.Empty).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    values[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            values.TryGetValue("oauth_token", out string accessKey);
            values.TryGetValue("oauth_token_secret", out string accessSecret);
            values.TryGetValue("oauth_consumer_key", out string consumerKey);
            values.TryGetValue("oauth_consumer_secret", out string consumerSecret);
            return new OAuthCredentials { AccessKey = accessKey, AccessKeySecret = accessSecret, ConsumerKey = consumerKey, ConsumerKeySecret = consumerSecret };
        }

        public override string ToString() =>
            "oauth_token=" + Uri.EscapeDataString(AccessKey ?? "") + "&oauth_token_secret=" + Uri.EscapeDataString(AccessKeySecret ?? "") +
            "&oauth_consumer_key=" + Uri.EscapeDataString(ConsumerKey ?? "") + "&oauth_consumer_secret=" + Uri.EscapeDataString(ConsumerKeySecret ?? "");
    }
}
