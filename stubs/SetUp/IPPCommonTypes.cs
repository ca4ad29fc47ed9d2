// Stand-in for the IPP client SDK's request and reply types that the set-up sends and reads.
using OAuthHelper;

namespace SetUp.IPPCommonTypes
{
    public class CompanyRequest
    {
        public string CompanyName { get; set; }
        public bool IsSample { get; set; }
    }

    public class CompanyResponse
    {
        public string RealmId { get; set; }
    }

    public class RegisterIPPAccountRequest
    {
        public string UserID { get; set; }
        public string Password { get; set; }
    }

    public class LoginTokens
    {
        public OAuthCredentials OAuthTokens { get; set; }
        public string OpaqueToken { get; set; }
    }
}
