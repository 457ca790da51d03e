/*
 * Tests the MojERacun provider of ERacunConnector against a FakeServer that records each request
 * and replies with queued answers in order. Each test builds a connector through Connect, then
 * checks both what was sent and what the connector returned. Sent is the shared check on recorded
 * POSTs: it asserts the path, the API key header and the credential fields, then hands back the
 * body for further asserts. The cases cover sending, reading the inbox, outbox status, ping, and
 * the errors for a missing ElectronicId, a failed HTTP status, a non-numeric id and a missing
 * setting.
 */
using ERacunConnector.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using Xunit;

namespace ERacunConnector.Tests
{
    public class MojERacunTests
    {
        /// <summary>
        /// The base URL appends the moj segment to the server URL, so every request path the tests
        /// expect starts with /moj/apis/v2/. softwareId is a parameter so a test can pass null and
        /// leave that setting unset.
        /// </summary>
        private static ERacunConnector Connect(FakeServer server, string softwareId = "SW-1")
        {
            return ERacunConnector.Create(ProviderType.MojERacun, new ProviderOptions
            {
                BaseUrl = server.Url + "moj",
                ApiKey = "key-1",
                Username = "user",
                Password = "pass",
                AdditionalSettings = { ["CompanyId"] = "123", ["SoftwareId"] = softwareId }
            });
        }

        /// <summary>
        /// Returns the parsed JSON body of the request at index, after asserting it was a POST to
        /// the given path carrying the key header and the four fields set up by Connect; the
        /// SoftwareId check assumes the default value.
        /// </summary>
        private static JObject Sent(FakeServer server, int index, string path)
        {
            var request = server.Requests[index];
            Assert.Equal("POST", request.Method);
            Assert.Equal("/moj/apis/v2/" + path, request.Path);
            Assert.Equal("key-1", request.Headers["X-API-KEY"]);
            // DateParseHandling.None keeps date-like strings as plain strings, so a test can
            // compare the exact From text instead of a parsed DateTime.
            var body = JsonConvert.DeserializeObject<JObject>(request.Body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            Assert.Equal("user", (string)body["Username"]);
            Assert.Equal("pass", (string)body["Password"]);
            Assert.Equal("123", (string)body["CompanyId"]);
            Assert.Equal("SW-1", (string)body["SoftwareId"]);
            return body;
        }

        /// <summary>
        /// A StatusId of 20 in the reply is expected to map to the shared Sent code, and the
        /// numeric ElectronicId 12 comes back as the string "12".
        /// </summary>
        [Fact]
        public async Task SendPostsTheXmlAndReturnsTheElectronicId()
        {
            using (var server = new FakeServer().Answer("{\"ElectronicId\":12,\"StatusId\":20}"))
            {
                var result = await Connect(server).SendInvoiceAsync(new InvoicePayload { PayloadXml = "<Invoice/>" });

                Assert.Equal("<Invoice/>", (string)Sent(server, 0, "send")["File"]);
                Assert.Equal("12", result.ElectronicId);
                Assert.Equal(InvoiceStatusMapper.Sent, result.UnifiedStatusCode);
            }
        }

        [Fact]
        public async Task ReceiveAllQueriesTheInboxSinceTheDateAndDownloadsEachDocument()
        {
            // The first answer is the inbox list, whose entry with ElectronicId 0 is expected to
            // be skipped; the second answer is the XML downloaded for id 5, so exactly two
            // requests are made.
            using (var server = new FakeServer()
                .Answer("[{\"ElectronicId\":0},{\"ElectronicId\":5,\"DocumentNr\":\"1-1-1\",\"SenderBusinessName\":\"Firma\",\"Updated\":\"2026-03-04T05:06:07\"}]")
                .Answer("<Invoice>5</Invoice>"))
            {
                var invoices = await Connect(server).ReceiveInvoicesAsync(new DateTime(2026, 1, 2, 3, 4, 5));

                // The since value is sent as an ISO string with seconds and no offset, which the
                // None date handling in Sent keeps comparable as text.
                Assert.Equal("2026-01-02T03:04:05", (string)Sent(server, 0, "queryInbox")["From"]);
                Assert.Equal(5, (int)Sent(server, 1, "receive")["ElectronicId"]);
                Assert.Equal(2, server.Requests.Count);
                var invoice = Assert.Single(invoices);
                Assert.Equal("5", invoice.ElectronicId);
                Assert.Equal("1-1-1", invoice.InvoiceNumber);
                Assert.Equal("Firma", invoice.SenderName);
                Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), invoice.ReceivedAt);
                Assert.Equal("<Invoice>5</Invoice>", invoice.PayloadXml);
            }
        }

        [Fact]
        public async Task ReceiveOneFindsTheIdInTheWholeInbox()
        {
            // Looking up one id queries the whole inbox, shown by a null From, then downloads only
            // the matching entry; the entry for id 4 produces no receive request.
            using (var server = new FakeServer()
                .Answer("[{\"ElectronicId\":4},{\"ElectronicId\":5,\"DocumentNr\":\"1-1-1\",\"SenderBusinessName\":\"Firma\"}]")
                .Answer("<Invoice>5</Invoice>"))
            {
                var invoice = Assert.Single(await Connect(server).ReceiveInvoiceAsync("5"));

                Assert.Equal(JTokenType.Null, Sent(server, 0, "queryInbox")["From"].Type);
                Assert.Equal(5, (int)Sent(server, 1, "receive")["ElectronicId"]);
                Assert.Equal("1-1-1", invoice.InvoiceNumber);
                Assert.Equal("Firma", invoice.SenderName);
                Assert.Equal("<Invoice>5</Invoice>", invoice.PayloadXml);
            }
        }

        [Fact]
        public async Task ReceiveOneOfAnIdNotInTheInboxIsEmptyAndANonNumericIdIsRefusedUnsent()
        {
            // Only one answer is queued: the lookup of 5 uses it and finds no match, so no receive
            // follows, and the later calls with "abc" must throw before sending anything, leaving
            // the request count at one.
            using (var server = new FakeServer().Answer("[{\"ElectronicId\":4}]"))
            {
                var connector = Connect(server);

                Assert.Empty(await connector.ReceiveInvoiceAsync("5"));
                Assert.Single(server.Requests);
                await Assert.ThrowsAsync<ArgumentException>(() => connector.ReceiveInvoiceAsync("abc"));
                await Assert.ThrowsAsync<ArgumentException>(() => connector.GetInvoiceStatusAsync("abc"));
                Assert.Single(server.Requests);
            }
        }

        [Fact]
        public async Task StatusQueriesTheOutboxByElectronicId()
        {
            // StatusId 40 is expected to map to Delivered, StatusName becomes the provider
            // message, and Updated becomes the status timestamp.
            using (var server = new FakeServer().Answer("[{\"ElectronicId\":5,\"DocumentNr\":\"1-1-1\",\"StatusId\":40,\"StatusName\":\"Dostavljeno\",\"Updated\":\"2026-03-04T05:06:07\"}]"))
            {
                var status = await Connect(server).GetInvoiceStatusAsync("5");

                Assert.Equal(5, (int)Sent(server, 0, "queryOutbox")["ElectronicId"]);
                Assert.Equal("1-1-1", status.InvoiceNumber);
                Assert.Equal(InvoiceStatus.Delivered, status.Status);
                Assert.Equal("40", status.ProviderStatusCode);
                Assert.Equal("Dostavljeno", status.ProviderMessage);
                Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), status.StatusTimestamp);
            }
        }

        /// <summary>
        /// The first four replies are a single object rather than an array; an unrecognised
        /// StatusId such as 99 and an empty array both yield Unknown with no provider code.
        /// </summary>
        [Theory]
        [InlineData("{\"StatusId\":20}", InvoiceStatus.Pending, "30")]
        [InlineData("{\"StatusId\":30}", InvoiceStatus.Accepted, "45")]
        [InlineData("{\"StatusId\":50}", InvoiceStatus.Rejected, "50")]
        [InlineData("{\"StatusId\":99}", InvoiceStatus.Unknown, null)]
        [InlineData("[]", InvoiceStatus.Unknown, null)]
        public async Task StatusIdsMapToTheSharedStatus(string answer, InvoiceStatus expected, string code)
        {
            using (var server = new FakeServer().Answer(answer))
            {
                var status = await Connect(server).GetInvoiceStatusAsync("5");

                Assert.Equal(expected, status.Status);
                Assert.Equal(code, status.ProviderStatusCode);
            }
        }

        [Fact]
        public async Task PingReturnsTheStatusOrElseTheBody()
        {
            // The first reply has a Status field, whose value is returned; the second has none, so
            // the raw body text comes back unchanged. Ping is the one call here checked as a GET.
            using (var server = new FakeServer().Answer("{\"Status\":\"ok\"}").Answer("{\"Message\":\"up\"}"))
            {
                var connector = Connect(server);

                Assert.Equal("ok", await connector.PingAsync());
                Assert.Equal("{\"Message\":\"up\"}", await connector.PingAsync());
                Assert.Equal("GET", server.Requests[0].Method);
                Assert.Equal("/moj/apis/v2/Ping/", server.Requests[0].Path);
                Assert.Equal("key-1", server.Requests[0].Headers["X-API-KEY"]);
            }
        }

        [Fact]
        public async Task SendWithoutElectronicIdThrowsWithTheValidationMessages()
        {
            const string Header = "XML nije prošao UBL provjeru valjanosti sa sljedećim pogreškama:";
            // The single message holds the header and several errors separated by semicolons, some
            // with Trace tails and one piece that is only Trace.
            var messages = new JArray(Header + " Greška A Trace: at x; Greška B;greška A TRACE y; Trace only");
            using (var server = new FakeServer()
                .Answer(new JObject { ["File"] = new JObject { ["Messages"] = messages } }.ToString())
                .Answer("{\"File\":{\"Value\":\"Neispravna datoteka\"}}"))
            {
                var connector = Connect(server);
                var invoice = new InvoicePayload { PayloadXml = "<Invoice/>" };

                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => connector.SendInvoiceAsync(invoice));
                // The expected text is the fixed first line, then the header and each error on its
                // own line, with everything from Trace onward dropped in any letter case and the
                // Trace-only piece left out; the repeat of the first error in a different case is
                // kept.
                Assert.Equal(string.Join(Environment.NewLine, "Moj eRačun send response did not contain ElectronicId.", Header, "Greška A", "Greška B", "greška A"), error.Message);
                error = await Assert.ThrowsAsync<InvalidOperationException>(() => connector.SendInvoiceAsync(invoice));
                // When File carries no Messages but a Value, that value becomes the only detail
                // line.
                Assert.Equal("Moj eRačun send response did not contain ElectronicId." + Environment.NewLine + "Neispravna datoteka", error.Message);
            }
        }

        [Fact]
        public async Task AFailedRequestThrowsWithStatusAndBody()
        {
            // The 503 code and the raw non-JSON body are both expected in the exception message.
            using (var server = new FakeServer().Answer("servis nedostupan", 503))
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Connect(server).PingAsync());

                Assert.Equal("Moj eRačun request failed (503). Response: servis nedostupan", error.Message);
            }
        }

        [Fact]
        public async Task AMissingSettingThrowsNamingItBeforeAnyRequest()
        {
            using (var server = new FakeServer())
            {
                // A null SoftwareId must be reported by name, and the empty request list shows the
                // check runs before anything is sent.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Connect(server, softwareId: null).ReceiveInvoicesAsync());

                Assert.Contains("'SoftwareId'", error.Message);
                Assert.Empty(server.Requests);
            }
        }
    }
}
