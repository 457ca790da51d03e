/*
 * Runs the ePoslovanje connector against a FakeServer. Canned JSON answers are queued in the same
 * order the connector will request them. Each test then checks the recorded requests (method, path
 * under /ep/api/v2/, and an Authorization header holding the configured ApiKey with no scheme
 * prefix) and the results the connector maps. The tests cover sending, listing and fetching
 * incoming documents, single receive, status mapping, issuing an API key, ping, HTTP failures and
 * settings validation.
 */
using ERacunConnector.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using Xunit;

namespace ERacunConnector.Tests
{
    public class EPoslovanjeTests
    {
        /// <summary>
        /// A status-or-incoming entry shared by several tests. Its id 3 is the one that later
        /// requests must use, as in document/get/3.
        /// </summary>
        private const string Document = "{\"id\":3,\"documentId\":\"1-1-1\",\"supplierPartyName\":\"Firma\",\"insertedOn\":\"2026-03-04T05:06:07\"}";

        /// <summary>
        /// The "ep/" prefix on BaseUrl shows that request paths are built under the configured base
        /// path. The vatId parameter lets one test blank out that setting.
        /// </summary>
        private static ERacunConnector Connect(FakeServer server, string vatId = "HR123")
        {
            return ERacunConnector.Create(ProviderType.EPoslovanje, new ProviderOptions
            {
                BaseUrl = server.Url + "ep/",
                ApiKey = "key-1",
                Username = "user",
                Password = "pass",
                AdditionalSettings = { ["SoftwareId"] = "SW-1", ["SendAsEmail"] = "true", ["VatId"] = vatId }
            });
        }

        /// <summary>
        /// Compares the index-th recorded request with the expected method and path. Path is the
        /// raw URL, so the query string and its percent-encoding are checked as well.
        /// </summary>
        private static FakeServer.Request Sent(FakeServer server, int index, string method, string path)
        {
            var request = server.Requests[index];
            Assert.Equal(method, request.Method);
            Assert.Equal("/ep/api/v2/" + path, request.Path);
            Assert.Equal("key-1", request.Headers["Authorization"]);
            return request;
        }

        [Fact]
        public async Task SendPostsTheDocumentAndReturnsItsId()
        {
            using (var server = new FakeServer().Answer("{\"id\":77}"))
            {
                // The SendAsEmail setting "true" must arrive as a JSON boolean, and the numeric id
                // 77 in the answer must come back as the string ElectronicId "77".
                var result = await Connect(server).SendInvoiceAsync(new InvoicePayload { PayloadXml = "<Invoice/>" });

                var body = JObject.Parse(Sent(server, 0, "POST", "document/send").Body);
                Assert.Equal("<Invoice/>", (string)body["document"]);
                Assert.Equal("SW-1", (string)body["softwareId"]);
                Assert.True((bool)body["sendAsEmail"]);
                Assert.Equal("77", result.ElectronicId);
                Assert.Equal(InvoiceStatusMapper.Sent, result.UnifiedStatusCode);
            }
        }

        [Fact]
        public async Task ReceiveAllListsIncomingSinceTheDateAndGetsEachDocument()
        {
            // The list answer holds two entries, one of them with id 0. Only two requests are
            // expected in total, so the id-0 entry is never fetched and only the id-3 document is
            // returned.
            using (var server = new FakeServer().Answer("[{\"id\":0}," + Document + "]").Answer("{\"document\":\"<Invoice>3</Invoice>\"}"))
            {
                var since = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                var invoice = Assert.Single(await Connect(server).ReceiveInvoicesAsync(since));

                // A UTC since value is sent as insertedFrom in round-trip form with a Z suffix,
                // and its colons are percent-encoded as %3A.
                Sent(server, 0, "GET", "document/incoming?insertedFrom=2026-01-02T03%3A04%3A05.0000000Z");
                Sent(server, 1, "GET", "document/get/3");
                Assert.Equal(2, server.Requests.Count);
                Assert.Equal("3", invoice.ElectronicId);
                Assert.Equal("1-1-1", invoice.InvoiceNumber);
                Assert.Equal("Firma", invoice.SenderName);
                // insertedOn has no offset. DateTime equality compares ticks only, so this
                // assertion does not test the kind of ReceivedAt.
                Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), invoice.ReceivedAt);
                Assert.Equal("<Invoice>3</Invoice>", invoice.PayloadXml);
            }
        }

        [Fact]
        public async Task ReceiveOneReadsTheStatusThenGetsTheDocument()
        {
            // For a single receive, the status answer supplies the invoice number and sender, and
            // the get answer supplies the XML.
            using (var server = new FakeServer().Answer(Document).Answer("{\"document\":\"<Invoice>3</Invoice>\"}"))
            {
                var invoice = Assert.Single(await Connect(server).ReceiveInvoiceAsync("3"));

                Sent(server, 0, "GET", "document/status/3");
                Sent(server, 1, "GET", "document/get/3");
                Assert.Equal("1-1-1", invoice.InvoiceNumber);
                Assert.Equal("Firma", invoice.SenderName);
                Assert.Equal("<Invoice>3</Invoice>", invoice.PayloadXml);
            }
        }

        [Fact]
        public async Task ReceiveOneOfAnEmptyStatusIsEmptyAndANonNumericIdIsRefusedUnsent()
        {
            using (var server = new FakeServer())
            {
                var connector = Connect(server);

                // With no answers queued, FakeServer replies 200 with an empty body. The connector
                // treats an empty status answer as "no document" and returns an empty list without
                // calling document/get.
                Assert.Empty(await connector.ReceiveInvoiceAsync("3"));
                Assert.Single(server.Requests);
                // A non-numeric id is refused with ArgumentException before any request is made,
                // for both receive and status. That is why the request count stays at the single
                // earlier request.
                await Assert.ThrowsAsync<ArgumentException>(() => connector.ReceiveInvoiceAsync("x3"));
                await Assert.ThrowsAsync<ArgumentException>(() => connector.GetInvoiceStatusAsync("x3"));
                Assert.Single(server.Requests);
            }
        }

        [Fact]
        public async Task StatusTakesTheNewestHistoryText()
        {
            // statusHistory is listed newest first. Status 4 maps to Delivered with the shared
            // provider code "40", and the message comes from the first history entry.
            using (var server = new FakeServer().Answer("{\"id\":3,\"documentId\":\"1-1-1\",\"status\":4,\"modifiedOn\":\"2026-03-04T05:06:07\","
                + "\"statusHistory\":[{\"status\":4,\"statusText\":\"Dostavljeno\"},{\"status\":1,\"statusText\":\"Poslano\"}]}"))
            {
                var status = await Connect(server).GetInvoiceStatusAsync("3");

                Sent(server, 0, "GET", "document/status/3");
                Assert.Equal("1-1-1", status.InvoiceNumber);
                Assert.Equal(InvoiceStatus.Delivered, status.Status);
                Assert.Equal("40", status.ProviderStatusCode);
                Assert.Equal("Dostavljeno", status.ProviderMessage);
                Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), status.StatusTimestamp);
            }
        }

        /// <summary>
        /// ProviderStatusCode holds the shared code, not the raw ePoslovanje number: 1 gives
        /// Pending and "30", 5 gives Accepted and "45", and 6 gives Rejected and "50". An unknown
        /// number, or an empty body, gives Unknown with a null code.
        /// </summary>
        [Theory]
        [InlineData("{\"status\":1}", InvoiceStatus.Pending, "30")]
        [InlineData("{\"status\":5}", InvoiceStatus.Accepted, "45")]
        [InlineData("{\"status\":6}", InvoiceStatus.Rejected, "50")]
        [InlineData("{\"status\":9}", InvoiceStatus.Unknown, null)]
        [InlineData("", InvoiceStatus.Unknown, null)]
        public async Task StatusCodesMapToTheSharedStatus(string answer, InvoiceStatus expected, string code)
        {
            using (var server = new FakeServer().Answer(answer))
            {
                var status = await Connect(server).GetInvoiceStatusAsync("3");

                Assert.Equal(expected, status.Status);
                Assert.Equal(code, status.ProviderStatusCode);
            }
        }

        [Fact]
        public async Task ApiKeyPostsTheAccountAndReturnsTheIssuedKey()
        {
            using (var server = new FakeServer().Answer("{\"apiKey\":\"new-key\"}"))
            {
                // The key is issued by POSTing the configured username, password, VatId and
                // SoftwareId, and the apiKey field of the answer is returned.
                Assert.Equal("new-key", await Connect(server).GetApiKeyAsync());

                var body = JObject.Parse(Sent(server, 0, "POST", "account/apikey").Body);
                Assert.Equal("user", (string)body["username"]);
                Assert.Equal("pass", (string)body["password"]);
                Assert.Equal("HR123", (string)body["vatId"]);
                Assert.Equal("SW-1", (string)body["softwareId"]);
            }
        }

        [Fact]
        public async Task PingReturnsTheStatus()
        {
            using (var server = new FakeServer().Answer("{\"status\":\"ok\"}"))
            {
                Assert.Equal("ok", await Connect(server).PingAsync());

                Sent(server, 0, "GET", "ping");
            }
        }

        [Fact]
        public async Task AFailedRequestThrowsWithStatusAndBody()
        {
            using (var server = new FakeServer().Answer("{\"message\":\"bad\"}", 400))
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Connect(server).SendInvoiceAsync(new InvoicePayload { PayloadXml = "<x/>" }));

                // A non-success status throws InvalidOperationException whose message includes the
                // numeric status and the raw response body.
                Assert.Equal("ePoslovanje request failed (400). Response: {\"message\":\"bad\"}", error.Message);
            }
        }

        [Fact]
        public async Task AMissingSettingThrowsNamingItBeforeAnyRequest()
        {
            using (var server = new FakeServer())
            {
                // A whitespace-only VatId counts as missing. The exception names the setting in
                // quotes and is thrown before any HTTP request.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Connect(server, vatId: " ").GetApiKeyAsync());

                Assert.Contains("'VatId'", error.Message);
                Assert.Empty(server.Requests);
            }
        }
    }
}
