using System;
using System.Xml.Serialization;

namespace Intuit.CynoRen.IPPTypes
{
    /// <summary>
    /// Reply to a token request: the token, or an error code and message.
    /// </summary>
    [Serializable]
    [XmlRoot(Namespace = "http://platform.example/api/v1", ElementName = "TokenResponse")]
    public class TokenResponse : PlatformResponse
    {
        public string Token { get; set; }
    }

    /// <summary>
    /// Reply to an entitlements request: the applications the user has subscribed to.
    /// </summary>
    [Serializable]
    [XmlRoot(Namespace = "http://platform.example/api/v1", ElementName = "EntitlementsResponse")]
    public class EntitlementsResponse : PlatformResponse
    {
        [XmlArrayItem("Application")]
        public Application[] Applications { get; set; }
    }

    [Serializable]
    public class Application
    {
        public string MasterAppId { get; set; }

        public string RealmId { get; set; }

        public string AppId { get; set; }

        public bool SubscriptionActive { get; set; }

        public DateTime SubscriptionExpirationDate { get; set; }
    }
}
