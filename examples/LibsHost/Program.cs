// Example host for the libraries: "cls" logs an event through 001, "facts" runs 007's facts engine, both against the
// cloud logging service stand-in started in-process and reached through the http_proxy variable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using CLSCLientLibrary;
using CLSCLientLibrary.Interface;
using CloudLoggingService;
using Intuit.FenriVex.FactsEngine;
using Intuit.FenriVex.FactsEngine.Interfaces;

namespace LibsHost
{
    public static class Program
    {
        private const string FactToken = "<IPD_FACT_TOKEN>";

        public static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : string.Empty;
            if (command != "cls" && command != "facts")
            {
                Console.WriteLine("usage: LibsHost.exe cls|facts");
                return 2;
            }

            string workFolder = Path.Combine(Path.GetTempPath(), "LibsHost");
            if (Directory.Exists(workFolder))
            {
                Directory.Delete(workFolder, true);
            }
            Directory.CreateDirectory(workFolder);

            using (CloudLoggingServer server = CloudLoggingServer.Start())
            {
                server.UseAsHttpProxy();
                Console.WriteLine("Cloud logging stand-in on {0}", server.ProxyAddress);
                string configPath = WriteClsConfig(workFolder);

                bool ok = command == "cls" ? LogEvents(configPath) : RunFactsEngine(configPath, workFolder);

                foreach (LoggedPost post in server.Posts)
                {
                    Console.WriteLine("Service received {0} {1}:", post.Method, post.Target);
                    foreach (KeyValuePair<string, string> field in post.Fields)
                    {
                        Console.WriteLine("  {0} = {1}", field.Key, field.Value);
                    }
                }
                return ok ? 0 : 1;
            }
        }

        /// <summary>
        /// The host's CLS settings: the engine's token in the encrypted list, and the service's own default
        /// address over plain HTTP, so that the proxy brings the posts to the stand-in.
        /// </summary>
        private static string WriteClsConfig(string folder)
        {
            byte[] tokens = new CLSCLientLibrary.Crypto.CryptUtil().EncryptData(Encoding.UTF8.GetBytes(FactToken));
            string path = Path.Combine(folder, "CLSConfig.xml");
            string tokenList = "<TokenList>" + Convert.ToBase64String(tokens) + "</TokenList>";
            File.WriteAllText(path, "<CLSConfiguration>" + tokenList + "</CLSConfiguration>");
            Uri serviceUrl = new UriBuilder(CloudLoggerServiceFactory.GetLoggingService(FactToken, AppName.Qbdt, CLSCLientLibrary.AppContext.Support,
                path).CurrentCloudLoggingServiceUrl) { Scheme = "http", Port = -1 }.Uri;
            File.WriteAllText(path,
                "<CLSConfiguration><Contexts><Context><Appname>default</Appname><Appcontext>default</Appcontext>" +
                "<LoggingServiceUrl>" + serviceUrl + "</LoggingServiceUrl></Context></Contexts>" + tokenList + "</CLSConfiguration>");
            return path;
        }

        private static bool LogEvents(string configPath)
        {
            ICloudLoggingService service = CloudLoggerServiceFactory.GetLoggingService(FactToken, AppName.Qbdt, CLSCLientLibrary.AppContext.Support, configPath);
            var basic = new Dictionary<string, string> { { "host", "LibsHost" } };

            CLSResponse sync = service.LogSync("Example", "Sync event", MessageType.Info, basic,
                new Dictionary<string, string> { { "step", "1" } });
            Console.WriteLine("LogSync: {0}; {1}", sync.CLSStatus, sync.Payload);

            var done = new ManualResetEvent(false);
            CLSResponse async = null;
            service.LogAsync("Example", "Async event", MessageType.Info, basic,
                new Dictionary<string, string> { { "step", "2" } }, response => { async = response; done.Set(); });
            if (!done.WaitOne(TimeSpan.FromSeconds(30)))
            {
                Console.WriteLine("LogAsync: no answer");
                return false;
            }
            Console.WriteLine("LogAsync: {0}; {1}", async.CLSStatus, async.Payload);
            return sync.CLSStatus == Status.Succeeded && async.CLSStatus == Status.Succeeded;
        }

        private static bool RunFactsEngine(string configPath, string folder)
        {
            string definitionsPath = Path.Combine(folder, "FactDefinitions.dat");
            byte[] plain = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FactDefinitions.xml"));
            File.WriteAllBytes(definitionsPath, new Intuit.FenriVex.FactsEngine.Crypto.CryptUtil().EncryptData(plain));

            var config = new EngineConfig(true, LogLevel.Info, TimeSpan.FromSeconds(10), TimeSpan.FromHours(24),
                Path.Combine(folder, "Diagnostics.xml"), TimeSpan.Zero, TimeSpan.Zero, false);
            new EngineContext()
                .WithEngineConfig(config)
                .WithFactDefinitionsProvider(new FactDefinitionProvider(definitionsPath))
                .WithFactStore(new FactStore())
                .WithAnalyticsReporter(new AnalyticsReporter(configPath))
                .WithCFMetadataProvider(new HostMetadata())
                .WithFolderForPersistence(folder)
                .WithTrackingEnabled(true)
                .AddFactSource("Environment", () => new EnvironmentFactSource())
                .Initialize();

            new Engine().Run();
            Console.WriteLine("Second run (not due yet):");
            new Engine().Run();

            Console.WriteLine("Files written: {0}", string.Join(", ", Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName)));
            return File.Exists(Path.Combine(folder, HostMetadata.Company + ".xml"));
        }

        /// <summary>The host's company and product, as the engine reads them.</summary>
        private class HostMetadata : ICFMetadataProvider
        {
            public const string Company = "7D1C0A52-5E2B-4C8F-9A61-3B0E2F4D8C17";

            public string CompanyGUID { get { return Company; } }

            public string CompanyRealmID { get { return string.Empty; } }

            public string QBVersion { get { return typeof(Program).Assembly.GetName().Version.ToString(); } }
        }

        /// <summary>A fact source that answers each query with the System.Environment property it names.</summary>
        private class EnvironmentFactSource : IFactSource
        {
            public void Initialize(ILogger logger)
            {
            }

            public FactValue Evaluate(FactDefinition factDefinition)
            {
                object value = typeof(Environment).GetProperty(factDefinition.Query).GetValue(null, null);
                return new FactValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }

            public void Cleanup()
            {
            }
        }
    }
}
