/*
 * Drives the facts engine end to end. SetUpEngine writes an encrypted definitions file and
 * registers a "Test" source that records each fact it evaluates. It points the analytics reporter
 * at the cloud logging server before Engine.Run is called. The assertions then read the uploaded
 * post's fields, the order of evaluation, and the encrypted per-company cache file in the test
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CloudLoggingService;
using Intuit.FenriVex.FactsEngine;
using Intuit.FenriVex.FactsEngine.Interfaces;
using Xunit;

namespace Libs.Tests
{
    [Collection(CloudLoggingCollection.Name)]
    public class FactsEngineTests : CloudLoggingTestBase
    {
        /// <summary>
        /// A fresh upper-case GUID per test keeps the cache file name "&lt;GUID&gt;.xml" and the
        /// CompanyGUID field apart from those of other tests.
        /// </summary>
        private readonly string company = Guid.NewGuid().ToString("D").ToUpperInvariant();
        private readonly List<string> evaluated = new List<string>();

        /// <summary>
        /// A null source omits the SourceType element entirely. Passing an empty description drops
        /// the Description element; both cases are used in the definitions test.
        /// </summary>
        private static string Fact(string name, string source, string context = null, string query = "q", string description = "<Description>d</Description>")
        {
            return "<Fact><Identifier><Name>" + name + "</Name>" + description + "<Group>g</Group></Identifier>" +
                (source == null ? string.Empty : "<SourceType><Name>" + source + "</Name><Parameters><Context>" + context + "</Context></Parameters></SourceType>") +
                "<Query>" + query + "</Query></Fact>";
        }

        /// <summary>Sets the engine up as a host does: encrypted definitions, a "Test" fact source, metadata, CLS settings.</summary>
        private void SetUpEngine(string facts, TimeSpan uploadFrequency)
        {
            string definitions = Path.Combine(Folder, "defs.dat");
            // The definitions are encrypted with the engine's own CryptUtil, as the provider reads
            // them. ASCII encoding means the fact text here must stay ASCII.
            File.WriteAllBytes(definitions, new Intuit.FenriVex.FactsEngine.Crypto.CryptUtil().EncryptData(Encoding.ASCII.GetBytes(facts)));
            // Only the upload frequency differs between tests; every other EngineConfig argument
            // stays fixed. The source factory shares the evaluated list, so calls to TestSource
            // can be counted across runs.
            new EngineContext()
                .WithEngineConfig(new EngineConfig(true, LogLevel.Error, TimeSpan.FromSeconds(10), uploadFrequency, null, TimeSpan.Zero, TimeSpan.Zero))
                .WithFactDefinitionsProvider(new FactDefinitionProvider(definitions))
                .WithFactStore(new FactStore())
                .WithAnalyticsReporter(new AnalyticsReporter(WriteClsConfig(ServiceUrl, FactToken)))
                .WithCFMetadataProvider(new Metadata(company))
                .WithFolderForPersistence(Folder)
                .WithTrackingEnabled(true)
                .AddFactSource("Test", () => new TestSource(evaluated))
                .Initialize();
        }

        [Fact]
        public void Run_EvaluatesTheFactsCachesThemAndUploadsThemOncePerPeriod()
        {
            SetUpEngine("<Facts>" + Fact("company.size", "Test", "ctx.a", "size") + Fact("plan", "Test", null, "plan") + "</Facts>", TimeSpan.FromHours(24));

            // Two runs within a 24-hour upload period produce one post, and only two evaluations
            // for the two facts.
            new Engine().Run();
            new Engine().Run();

            LoggedPost post = Assert.Single(Server.Posts);
            Assert.Equal("fact", post.Field("appcontext"));
            Assert.Equal("NextGenIPD", post.Field("message"));
            Assert.Equal("KeyValue", post.Field("messagetype"));
            Assert.Equal(company, post.Field("CompanyGUID"));
            // The key joins context and name with dots turned into underscores: "ctx.a" plus
            // "company.size" gives "ctx_a_company_size". A fact with no context keeps its bare
            // name, "plan". Values are the upper-cased queries.
            Assert.Equal("SIZE", post.Field("ctx_a_company_size"));
            Assert.Equal("PLAN", post.Field("plan"));
            Assert.Equal(2, evaluated.Count);
            // The cache is decrypted with the same CryptUtil and holds the computed key and value.
            string cache = Encoding.UTF8.GetString(new Intuit.FenriVex.FactsEngine.Crypto.CryptUtil().DecryptData(
                File.ReadAllBytes(Path.Combine(Folder, company + ".xml"))));
            Assert.Contains("<Key>ctx_a_company_size</Key><Value>SIZE</Value>", cache);
        }

        [Fact]
        public void EachDueRun_EvaluatesEveryDefinitionOnce()
        {
            // An upload frequency of zero makes every run due. Each run therefore evaluates all
            // definitions in file order and uploads once: a, b, a, b and two posts.
            SetUpEngine("<Facts>" + Fact("a", "Test") + Fact("b", "Test") + "</Facts>", TimeSpan.Zero);

            new Engine().Run();
            new Engine().Run();

            Assert.Equal(2, Server.Posts.Count);
            Assert.Equal(new[] { "a", "b", "a", "b" }, evaluated);
        }

        [Fact]
        public void DefinitionsTheEngineCannotUse_AreSkippedOrUploadedAsFailed()
        {
            // The Facts element's version attribute "7" is reported as FactDefinitionVersion. The
            // fact named dbFactDefinitionVersion and the fact with no source are not uploaded. An
            // unknown source and a throwing query each upload "__Failed". A fact without a
            // description is still evaluated: "x" becomes "X".
            SetUpEngine("<Facts version=\"7\">" +
                Fact("dbFactDefinitionVersion", "Test") +
                Fact("incomplete", null) +
                Fact("unknown.source", "Other") +
                Fact("throws", "Test", null, "throw") +
                Fact("undescribed", "Test", null, "x", string.Empty) +
                "</Facts>", TimeSpan.FromHours(24));

            new Engine().Run();

            IDictionary<string, string> fields = Assert.Single(Server.Posts).Fields;
            Assert.Equal("7", fields["FactDefinitionVersion"]);
            Assert.Equal("__Failed", fields["unknown_source"]);
            Assert.Equal("__Failed", fields["throws"]);
            Assert.Equal("X", fields["undescribed"]);
            Assert.False(fields.ContainsKey("dbFactDefinitionVersion"));
            Assert.False(fields.ContainsKey("incomplete"));
        }

        private class Metadata : ICFMetadataProvider
        {
            public Metadata(string company) { CompanyGUID = company; }

            public string CompanyGUID { get; private set; }

            public string CompanyRealmID { get { return string.Empty; } }

            public string QBVersion { get { return "30.0"; } }
        }

        /// <summary>Answers a query with its upper-case text; the query "throw" fails.</summary>
        private class TestSource : IFactSource
        {
            private readonly List<string> evaluated;

            public TestSource(List<string> evaluated) { this.evaluated = evaluated; }

            public void Initialize(ILogger logger) { }

            /// <summary>
            /// The name is recorded before the "throw" check, so failing facts are counted in
            /// evaluated too.
            /// </summary>
            public FactValue Evaluate(FactDefinition factDefinition)
            {
                evaluated.Add(factDefinition.IdentifierName);
                if (factDefinition.Query == "throw")
                {
                    throw new InvalidOperationException("query failed");
                }
                return new FactValue(factDefinition.Query.ToUpperInvariant());
            }

            public void Cleanup() { }
        }
    }
}
