using System;
using System.IO;
using System.Text;
using CLSCLientLibrary;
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
        protected const string FactToken = "<IPD_FACT_TOKEN>";

        protected readonly CloudLoggingServer Server = CloudLoggingServer.Start();
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "LibsTests-" + Guid.NewGuid().ToString("N"));

        protected CloudLoggingTestBase()
        {
            Server.UseAsHttpProxy();
            Directory.CreateDirectory(Folder);
            ServiceUrl = new UriBuilder(CloudLoggerServiceFactory.GetLoggingService(FactToken, AppName.Qbdt, CLSCLientLibrary.AppContext.Support,
                WriteClsConfig(null, FactToken)).CurrentCloudLoggingServiceUrl) { Scheme = "http", Port = -1 }.Uri.ToString();
        }

        /// <summary>The client's own default service URL over plain HTTP, so the proxy stand-in reads the posts.</summary>
        protected string ServiceUrl { get; private set; }

        /// <summary>Writes the client's config file: the service URL and the encrypted token list, each if given.</summary>
        protected string WriteClsConfig(string serviceUrl, string tokenList)
        {
            string tokens = tokenList == null ? string.Empty : "<TokenList>" +
                Convert.ToBase64String(new CLSCLientLibrary.Crypto.CryptUtil().EncryptData(Encoding.UTF8.GetBytes(tokenList))) + "</TokenList>";
            string path = Path.Combine(Folder, "CLSConfig.xml");
            File.WriteAllText(path, "<Config>" + (serviceUrl == null ? string.Empty : "<Contexts><Context><Appname>default</Appname><Appcontext>default</Appcontext><LoggingServiceUrl>" +
                serviceUrl + "</LoggingServiceUrl></Context></Contexts>") + tokens + "</Config>");
            return path;
        }

        public void Dispose()
        {
            Server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
