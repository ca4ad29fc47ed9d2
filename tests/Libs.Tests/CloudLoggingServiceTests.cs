/*
 * Checks the cloud logging client end to end. Each test builds the service through
 * CloudLoggerServiceFactory from a config file that names ServiceUrl and lists FactToken, logs an
 * event, and then inspects the posts the server recorded, the returned CLSResponse, or both. The
 * shared collection runs these tests one at a time, because each test makes its server the
 * process-wide HTTP proxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CLSClientLibrary;
using CLSCLientLibrary;
using CLSCLientLibrary.Interface;
using CloudLoggingService;
using Xunit;

namespace Libs.Tests
{
    [Collection(CloudLoggingCollection.Name)]
    public class CloudLoggingServiceTests : CloudLoggingTestBase
    {
        /// <summary>
        /// The config lists FactToken as an accepted token. Without that entry the factory throws
        /// InvalidTokenException, as the last test shows.
        /// </summary>
        private ICloudLoggingService GetService()
        {
            return CloudLoggerServiceFactory.GetLoggingService(FactToken, AppName.Qbdt, CLSCLientLibrary.AppContext.Support,
                WriteClsConfig(ServiceUrl, FactToken));
        }

        [Fact]
        public void LogSync_PostsTheEventAndReturnsTheServiceStatus()
        {
            // The value "a & b" checks that a reserved form character reaches the service intact.
            // Both dictionaries end up as fields of the same post: "user" from the first and
            // "note" from the second.
            CLSResponse response = GetService().LogSync("Checkout", "Button clicked", MessageType.Info,
                new Dictionary<string, string> { { "user", "u1" } }, new Dictionary<string, string> { { "note", "a & b" } });

            Assert.Equal(Status.Succeeded, response.CLSStatus);
            // A short event must produce exactly one post.
            LoggedPost post = Assert.Single(Server.Posts);
            // The post's target equals ServiceUrl, so the client sent to the configured address
            // through the proxy.
            Assert.Equal(ServiceUrl, post.Target);
            // AppName.Qbdt is sent in lower case as "qbdt".
            Assert.Equal("qbdt", post.Field("appname"));
            Assert.Equal("Checkout", post.Field("scenario"));
            Assert.Equal("Button clicked", post.Field("message"));
            Assert.Equal(FactToken, post.Field("token"));
            Assert.Equal("u1", post.Field("user"));
            Assert.Equal("a & b", post.Field("note"));
        }

        [Fact]
        public void LogAsync_CallsBackEachEventWithTheServiceStatus()
        {
            ICloudLoggingService service = GetService();
            // There is one wait handle and one response slot per call.
            var answers = new[] { new ManualResetEvent(false), new ManualResetEvent(false) };
            var responses = new CLSResponse[2];
            for (int i = 0; i < 2; i++)
            {
                // The loop index is copied into n so that each callback fills its own slot. A
                // lambda captures the single loop variable of a for loop, so using i directly
                // would give both callbacks the final value.
                int n = i;
                service.LogAsync("Started", MessageType.Warning, new Dictionary<string, string>(),
                    new Dictionary<string, string> { { "step", n.ToString() } }, r => { responses[n] = r; answers[n].Set(); });
            }

            Assert.True(WaitHandle.WaitAll(answers, TimeSpan.FromSeconds(30)));
            Assert.All(responses, r => Assert.Equal(Status.Succeeded, r.CLSStatus));
            // The payload of the second response contains its own step value, so each callback
            // receives the response for its own event.
            Assert.Contains("step=\"1\"", responses[1].Payload);
            Assert.Equal(2, Server.Posts.Count(p => p.Field("messagetype") == "Warning"));
        }

        [Fact]
        public void AnEventWithoutAdditionalData_IsStillPosted()
        {
            // An empty second dictionary must not stop the post. The fields of the first
            // dictionary still arrive.
            CLSResponse response = GetService().LogSync("Started", MessageType.Info,
                new Dictionary<string, string> { { "user", "u1" } }, new Dictionary<string, string>());

            Assert.Equal(Status.Succeeded, response.CLSStatus);
            Assert.Equal("u1", Assert.Single(Server.Posts).Field("user"));
        }

        [Fact]
        public void ALongEvent_IsSplitIntoPostsUnderTheLimitThatShareOneTransaction()
        {
            // There are 60 values of 100 characters each, at least 6000 characters before any keys
            // or markup. That exceeds the 4096-character body limit checked below, so the client
            // has to split the event.
            var additional = Enumerable.Range(0, 60).ToDictionary(i => "fact" + i, i => new string('x', 100));

            CLSResponse response = GetService().LogSync("Facts", MessageType.KeyValue, new Dictionary<string, string>(), additional);

            Assert.Equal(Status.Succeeded, response.CLSStatus);
            IList<LoggedPost> posts = Server.Posts;
            Assert.True(posts.Count > 1);
            Assert.All(posts, p => Assert.True(p.Body.Length <= 4096));
            // Every part carries the same "tid" value. The ordered key comparison below also
            // proves each fact key arrives exactly once, with none lost or repeated across parts.
            Assert.Single(posts.Select(p => p.Field("tid")).Distinct());
            Assert.Equal(additional.Keys.OrderBy(k => k), posts.SelectMany(p => p.Fields.Keys).Where(k => k.StartsWith("fact")).OrderBy(k => k));
        }

        [Fact]
        public void AnUnreachableService_GivesFailed()
        {
            ICloudLoggingService service = GetService();
            // The server is disposed after the service is built, so the post has nowhere to go.
            // The expected result is a Failed status, not an exception.
            Server.Dispose();

            CLSResponse response = service.LogSync("Started", MessageType.Info,
                new Dictionary<string, string>(), new Dictionary<string, string> { { "step", "1" } });

            Assert.Equal(Status.Failed, response.CLSStatus);
        }

        [Fact]
        public void OnlyListedTokensAndServiceDomainsAreAccepted()
        {
            // Three cases are rejected: a token missing from the list, a config with no token list
            // at all, and a config whose service URL is the proxy address rather than the client's
            // own service URL.
            Assert.Throws<InvalidTokenException>(() => CloudLoggerServiceFactory.GetLoggingService(
                "not-listed", AppName.Qbdt, CLSCLientLibrary.AppContext.Support, WriteClsConfig(ServiceUrl, FactToken)));
            Assert.Throws<InvalidTokenException>(() => CloudLoggerServiceFactory.GetLoggingService(
                FactToken, AppName.Qbdt, CLSCLientLibrary.AppContext.Support, WriteClsConfig(ServiceUrl, null)));
            Assert.Throws<CLSClientLibraryException>(() => CloudLoggerServiceFactory.GetLoggingService(
                FactToken, AppName.Qbdt, CLSCLientLibrary.AppContext.Support, WriteClsConfig(Server.ProxyAddress, FactToken)));
        }
    }
}
