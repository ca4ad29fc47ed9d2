/*
 * Two independent checks. The first is that an IPP reply keeps its derived type and fields through
 * XML serialization. The second covers the QuickBase base64 helpers for text and files.
 */
using System.IO;
using System.Xml.Serialization;
using Intuit.CynoRen.IPPTypes;
using QuickBase.Net;
using Xunit;

namespace Libs.Tests
{
    public class LibraryPartsTests
    {
        [Fact]
        public void IppReplies_RoundTripThroughXml()
        {
            // The serializer is built for the base type PlatformResponse, yet the test expects a
            // DesktopProfilesResponse back with every field intact.
            var serializer = new XmlSerializer(typeof(PlatformResponse));
            var writer = new StringWriter();
            serializer.Serialize(writer, new DesktopProfilesResponse("user@example.com", "secret", IPPErrorCodes.Failure, "denied"));

            var reply = Assert.IsType<DesktopProfilesResponse>(serializer.Deserialize(new StringReader(writer.ToString())));

            Assert.Equal((int)IPPErrorCodes.Failure, reply.ErrorCode);
            Assert.Equal("denied", reply.ErrorMessage);
            Assert.Equal("user@example.com", reply.UserName);
            Assert.Equal("secret", reply.Password);
        }

        [Fact]
        public void QuickBaseUtils_EncodeUtf8TextAndFilesAsBase64()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 0, 1, 254, 255 });
            try
            {
                // The accented letter and the check mark must survive the round trip.
                Assert.Equal("Révision ✓", Utils.DecodeBase64(Utils.EncodeToBase64("Révision ✓")));
                // The bytes 0, 1, 254 and 255 encode to "AAH+/w==". A missing file gives an empty
                // string, not an exception.
                Assert.Equal("AAH+/w==", Utils.EncodeFileToBase64(path));
                Assert.Equal(string.Empty, Utils.EncodeFileToBase64(path + ".missing"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
