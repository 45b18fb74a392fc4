/*
 * Exercises HTTPClient and HTTPServer over loopback. Device builds an answer function for
 * LoopbackHttpServer that plays a device guarding its pages with digest authentication and then a
 * session cookie. The client tests check that it answers the challenge, keeps the cookie and
 * posts, that driving it through SendData hands each reply on, and that a refused connection
 * reaches onHttpError. The last test starts an HTTPServer and checks that each query string
 * reaches its handler until the listener stops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Janus.Comms;
using Xunit;

namespace AVSwitchSharp.Tests
{
    // HTTPClient and HTTPServer against loopback peers
    public class HttpTests
    {
        private static string Md5(string text)
        {
            // Lower-case hex, the form in which the digest response is compared.
            return string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        // A device that asks for a digest in the challenge header named, checks it, then hands out a session cookie
        private static Func<string, string> Device(string challenge)
        {
            return request =>
            {
                // The pattern fixes the field order and spacing of the Authorization header and
                // captures the uri, nc, cnonce and response.
                Match digest = Regex.Match(request, "Authorization: Digest username=\"admin\",realm=\"dev\",nonce=\"bjBuY2U=\"," +
                    "uri=\"(/[^\"]*)\",qop=\"auth\",nc=(\\w+),cnonce=\"(\\w+)\",response=\"(\\w+)\"");
                // POST bodies are echoed back without any authentication.
                if (request.StartsWith("POST"))
                {
                    return "\r\nposted " + request.Substring(request.IndexOf("\r\n\r\n") + 4);
                }
                // A request bearing the session cookie is let through without a digest.
                if (request.Contains("Cookie: session_id=S1"))
                {
                    return "\r\nstatus ok";
                }
                // The expected response hashes HA1, nonce, nc, cnonce, qop and HA2 joined by
                // colons, where HA1 hashes user, realm and password and HA2 hashes the method and
                // uri; the method is fixed to GET.
                if (digest.Success && digest.Groups[4].Value == Md5(Md5("admin:dev:secret") + ":bjBuY2U=:" + digest.Groups[2].Value + ":" +
                    digest.Groups[3].Value + ":auth:" + Md5("GET:" + digest.Groups[1].Value)))
                {
                    return "Set-Cookie: session_id=S1; Path=/\r\n\r\nwelcome";
                }
                // Every other request gets the challenge in the header named by the caller, under
                // the 200 status that LoopbackHttpServer always sends.
                return challenge + ": Digest realm=\"dev\", nonce=\"bjBuY2U=\", qop=\"auth\"\r\n\r\nlog in";
            };
        }

        [Fact]
        public void GetAnswersTheDigestChallengeKeepsTheSessionCookieAndPosts()
        {
            // The first server names its challenge header XWWW-Authenticate, and the second one
            // below uses WWW-Authenticate.
            using (var device = new LoopbackHttpServer(IPAddress.Loopback, Device("XWWW-Authenticate")))
            {
                var client = new HTTPClient();
                client.Initialise("admin", "secret");

                Assert.Equal("welcome", client.GetRequest(device.Url("/login"), null));
                // Two requests for the first GET: the bare one that drew the challenge and the
                // retry carrying the digest.
                Assert.Equal(2, device.Requests.Count);
                // No new challenge, because the cookie from the welcome reply is sent along.
                Assert.Equal("status ok", client.GetRequest(device.Url("/status"), null));
                Assert.Equal("posted level=3", client.PostRequest(device.Url("/volume"), "level=3"));
            }
            using (var device = new LoopbackHttpServer(IPAddress.Loopback, Device("WWW-Authenticate")))
            {
                var client = new HTTPClient();
                client.Initialise("admin", "secret");

                Assert.Equal("welcome", client.GetRequest(device.Url("/login"), null));
            }
        }

        [Fact]
        public void AsCommsInterfaceSendDataHandsTheReplyOn()
        {
            using (var device = new LoopbackHttpServer(IPAddress.Loopback, Device("XWWW-Authenticate")))
            {
                var client = new HTTPClient();
                client.Initialise("admin", "secret");
                var received = new List<string>();
                client.onReceivedFromNetwork += data => received.Add(Encoding.ASCII.GetString(data));

                // Raw bytes are taken as a URL to GET.
                client.SendData(Encoding.ASCII.GetBytes(device.Url("/login")));
                var status = new HTTPMsg { Method = HTTPMsg.GET, Url = device.Url("/status"), Headers = new Dictionary<string, string>() };
                // The cast to object picks the overload that takes an HTTPMsg; the replies come
                // back through onReceivedFromNetwork in the order sent.
                client.SendData((object)status);
                client.SendData((object)status);
                client.SendData((object)new HTTPMsg { Method = HTTPMsg.POST, Url = device.Url("/volume"), Data = "level=4" });

                Assert.Equal(new[] { "welcome", "status ok", "status ok", "posted level=4" }, received);
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the system choose a free port, which is read back and then released for
            // the code under test.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void RequestWhereNothingListensReachesOnHttpErrorAndGivesNull()
        {
            var client = new HTTPClient();
            // Three nulls select the three-argument Initialise, unlike the two-argument calls
            // above.
            client.Initialise(null, null, null);
            var errors = new List<int>();
            client.onHttpError += (code, content) => errors.Add(code);
            string url = "http://127.0.0.1:" + FreePort() + "/";

            Assert.Null(client.GetRequest(url, null));
            Assert.Null(client.PostRequest(url, "x"));
            // Each failure is reported with code -1, since no HTTP status was received.
            Assert.Equal(new[] { -1, -1 }, errors);
        }

        private class QueryStrings : IServerRequestHandler
        {
            public readonly List<string> Received = new List<string>();

            public void HandleResponse(string response)
            {
                Received.Add(response);
            }
        }

        [Fact]
        public async Task ServerHandsEachQueryStringToItsHandlerUntilStopped()
        {
            int port = FreePort();
            var handler = new QueryStrings();
            var server = new HTTPServer();
            server.Initialise(port, handler);
            using (var http = new System.Net.Http.HttpClient())
            {
                (await http.GetAsync("http://127.0.0.1:" + port + "/press?button=3&held=1")).Dispose();
                // Only the part after the question mark reaches the handler.
                Assert.Equal(new[] { "button=3&held=1" }, handler.Received);

                server.StopListener();
                // Once StopListener has run, the connection fails and the handler receives nothing
                // more.
                await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("http://127.0.0.1:" + port + "/press?button=4"));
                Assert.Single(handler.Received);
            }
        }
    }
}
