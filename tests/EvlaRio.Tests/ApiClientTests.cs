/*
 * Tests ApiClient against a fake HttpMessageHandler that records each request and answers through
 * a function set by the test, so no server is contacted. The exception is the stall test, which
 * opens a raw loopback TcpListener. The tests expect the bearer token to travel with each call and
 * error statuses to become an ApiException with a kind and a user message. They also expect
 * uploads to go in parts followed by a completion call, and a download whose body stops after the
 * headers to end in a network error within the client's timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvlaRio.Core.Api;
using Xunit;

namespace EvlaRio.Tests
{
    public class ApiClientTests
    {
        /// <summary>
        /// Logs each request in Calls as method, path with query and the Authorization header, adds
        /// the byte length of each octet-stream body to PartSizes, and then lets Answer choose the
        /// status and body; a null body is sent as empty JSON-typed content.
        /// </summary>
        sealed class Handler : HttpMessageHandler
        {
            public readonly List<string> Calls = new List<string>();
            public readonly List<int> PartSizes = new List<int>();
            public Func<HttpRequestMessage, (HttpStatusCode, string)> Answer;

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                Calls.Add(request.Method + " " + request.RequestUri.PathAndQuery + " " + request.Headers.Authorization);
                // Only octet-stream bodies count as upload parts, so JSON calls such as starting
                // or completing an upload never appear in PartSizes.
                if (request.Content != null && request.Content.Headers.ContentType?.MediaType == "application/octet-stream")
                    PartSizes.Add((await request.Content.ReadAsByteArrayAsync()).Length);
                var (status, body) = Answer(request);
                return new HttpResponseMessage(status) { Content = new StringContent(body ?? "", Encoding.UTF8, "application/json") };
            }
        }

        [Fact]
        public void TokenTravelsAndErrorsBecomeMessageAndKind()
        {
            var handler = new Handler();
            // Only paths ending in /me succeed; every other call, including the vacation save,
            // gets status 422 with an error text.
            handler.Answer = r => r.RequestUri.AbsolutePath.EndsWith("/me")
                ? (HttpStatusCode.OK, "{\"email\":\"anna@firma.de\",\"modules\":[\"cloud\"]}")
                : ((HttpStatusCode)422, "{\"error\":\"Höchstens 5 Weiterleitungen.\"}");
            using (var client = new ApiClient("http://127.0.0.1:1", "geheim", handler))
            {
                Assert.Equal("anna@firma.de", client.MeAsync().Result.Email);
                // Calls[0] is the /me request; the match requires the /api/v1/portal prefix before
                // the path and the token sent as "Bearer geheim".
                Assert.EndsWith("/api/v1/portal/me Bearer geheim", handler.Calls[0]);
                // The 422 is expected to map to ApiErrorKind.Validation, with the error field
                // passed through unchanged as UserMessage.
                var e = Assert.Throws<ApiException>(() => client.SaveVacationAsync(new VacationRequest()).GetAwaiter().GetResult());
                Assert.Equal(ApiErrorKind.Validation, e.Kind);
                Assert.Equal("Höchstens 5 Weiterleitungen.", e.UserMessage);
                Assert.False(e.TokenRejected);
            }
        }

        [Fact]
        public void UnauthorizedWithTokenMeansRejected()
        {
            // The handler answers 401 to every request, with an empty body.
            var handler = new Handler { Answer = r => (HttpStatusCode.Unauthorized, "") };
            using (var withToken = new ApiClient("http://127.0.0.1:1", "alt", handler))
                Assert.True(Assert.Throws<ApiException>(() => withToken.MeAsync().GetAwaiter().GetResult()).TokenRejected);
            // Without a token, as in registration with a wrong password, the same 401 is expected
            // to be a plain Unauthorized error and not a rejected token.
            using (var without = new ApiClient("http://127.0.0.1:1", null, handler))
            {
                var e = Assert.Throws<ApiException>(() => without.RegisterAsync("a@firma.de", "falsch", "PC").GetAwaiter().GetResult());
                Assert.False(e.TokenRejected);
                Assert.Equal(ApiErrorKind.Unauthorized, e.Kind);
            }
        }

        [Fact]
        public void UploadGoesInPartsThenCompletes()
        {
            var path = Path.GetTempFileName();
            // With the server's part size of 10, these 25 bytes are expected to split into parts
            // of 10, 10 and 5, as asserted below.
            File.WriteAllBytes(path, new byte[25]);
            // Starting the upload returns id up1, partSize 10 and parts 3, the /complete call
            // returns the finished entry, and each part upload gets an empty 200.
            var handler = new Handler
            {
                Answer = r => r.RequestUri.AbsolutePath.EndsWith("/cloud/uploads")
                    ? (HttpStatusCode.OK, "{\"id\":\"up1\",\"partSize\":10,\"parts\":3}")
                    : (HttpStatusCode.OK, r.RequestUri.AbsolutePath.EndsWith("/complete") ? "{\"id\":7,\"name\":\"a.bin\",\"size\":25}" : "")
            };
            try
            {
                using (var client = new ApiClient("http://127.0.0.1:1", "t", handler))
                    Assert.Equal(7, client.CloudUploadAsync(path, "a.bin", "meine", 0).Result.Id);
                // Parts are expected in file order, sized by the server's partSize.
                Assert.Equal(new[] { 10, 10, 5 }, handler.PartSizes);
                // The completion call must be the last request, after all parts.
                Assert.EndsWith("/cloud/uploads/up1/complete Bearer t", handler.Calls.Last());
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void DownloadStalledAfterTheHeadersTimesOut()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint
            // below.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var path = Path.GetTempFileName();
            try
            {
                // The 1-second timeout is what has to end the stalled download; the test waits up
                // to 10 seconds.
                using (var client = new ApiClient("http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port, "t", timeout: TimeSpan.FromSeconds(1)))
                {
                    // The download starts before the connection is accepted; AcceptSocket then
                    // blocks until the client connects.
                    var download = client.CloudDownloadAsync(7, path);
                    using (var socket = server.AcceptSocket())
                    {
                        // The headers announce 100 bytes but only 11 follow and the socket stays
                        // open, so reading the body stalls after the headers have arrived.
                        socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\nerste Bytes"));
                        // The download must finish before the 10-second delay, which shows the
                        // timeout also covers reading the body and not just waiting for headers.
                        Assert.Same(download, Task.WhenAny(download, Task.Delay(10000)).Result);
                        Assert.Equal(ApiErrorKind.Network, Assert.Throws<ApiException>(() => download.GetAwaiter().GetResult()).Kind);
                    }
                }
            }
            finally
            {
                // Runs even when an assert fails, so the listener is stopped and the temp file
                // removed.
                server.Stop();
                File.Delete(path);
            }
        }
    }
}
