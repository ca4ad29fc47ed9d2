using System;
using System.IO;
using System.Text;
using CloudLoggingService;
using Xunit;

namespace Libs.Tests
{
    /// <summary>Tests that post through the process-wide HTTP proxy run one at a time.</summary>
    [CollectionDefinition(Name)]
    public class CloudLoggingCollection
    {
        public const string Name = "Cloud logging service";
    }

    /// <summary>
    /// Starts the service stand-in for one test, makes it this process's HTTP proxy and gives the
    /// test a scratch folder; both go away after the test.
    /// </summary>
    public abstract class CloudLoggingTestBase : IDisposable
    {
        protected const string ServiceUrl = "http://cls.test.intuit.com/Supportability/MilestoneLoggerServlet";
        protected const string FactToken = "<IPD_FACT_TOKEN>";

        protected readonly CloudLoggingServer Server = CloudLoggingServer.Start();
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "LibsTests-" + Guid.NewGuid().ToString("N"));

        protected CloudLoggingTestBase()
        {
            Server.UseAsHttpProxy();
            Directory.CreateDirectory(Folder);
        }

        /// <summary>Writes the client's config file: the service URL and, if given, the encrypted token list.</summary>
        protected string WriteClsConfig(string serviceUrl, string tokenList)
        {
            string tokens = tokenList == null ? string.Empty : "<TokenList>" +
                Convert.ToBase64String(new CLSCLientLibrary.Crypto.CryptUtil().EncryptData(Encoding.UTF8.GetBytes(tokenList))) + "</TokenList>";
            string path = Path.Combine(Folder, "CLSConfig.xml");
            File.WriteAllText(path, "<Config><Contexts><Context><Appname>default</Appname><Appcontext>default</Appcontext><LoggingServiceUrl>" +
                serviceUrl + "</LoggingServiceUrl></Context></Contexts>" + tokens + "</Config>");
            return path;
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
