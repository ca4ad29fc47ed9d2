/*
 * Defines XML-serializable response objects: a base that carries an error code, an error message
 * and the server time, and a subclass that adds a user name and password. Every constructor stamps
 * ServerTime with the current UTC time. The XmlInclude attribute lets the serializer handle the
 * subclass where the base type is declared.
 */
using System;
using System.Xml.Serialization;

namespace Intuit.CynoRen.IPPTypes
{
    [Serializable]
    [XmlRoot(Namespace = "http://platform.example/api/v1")]
    [XmlInclude(typeof(DesktopProfilesResponse))]
    public class PlatformResponse
    {
        public string ErrorMessage { get; set; }

        public int ErrorCode { get; set; }

        public DateTime ServerTime { get; set; }

        public PlatformResponse()
        {
            // ErrorMessage is left null on this path.
            this.ErrorCode = 0;
            this.ServerTime = DateTime.UtcNow;
        }

        public PlatformResponse(IPPErrorCodes errCode, string errMsg)
        {
            // The enum is cast, so its underlying int value is what gets serialized.
            this.ErrorCode = (int) errCode;
            this.ErrorMessage = errMsg;
            this.ServerTime = DateTime.UtcNow;
        }

        public PlatformResponse(int errCode, string errMsg)
        {
            this.ErrorCode = errCode;
            this.ErrorMessage = errMsg;
            this.ServerTime = DateTime.UtcNow;
        }
    }

    [Serializable]
    [XmlRoot(Namespace = "http://ledger.example/api/v1", ElementName = "DesktopProfilesResponse")]
    public class DesktopProfilesResponse : PlatformResponse
    {
        [XmlElement(ElementName = "UserName")]
        public string UserName { get; set; }

        [XmlElement(ElementName = "Password")]
        public string Password { get; set; }

        public DesktopProfilesResponse()
            : base()
        {
        }

        /// <summary>
        /// The base constructor sets the error fields and ServerTime before the credentials are
        /// assigned.
        /// </summary>
        public DesktopProfilesResponse(string userName, string password, IPPErrorCodes errCode, string errMsg)
            : base(errCode, errMsg)
        {
            this.UserName = userName;
            this.Password = password;
        }
    }
}
