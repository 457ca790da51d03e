/*
 * Runs the FINA SOAP provider against a FakeServer. Answer builds SOAP replies carrying a
 * MessageAck in the header namespace. Connect supplies the AdditionalSettings the provider needs:
 * supplier, buyer, and a message type for each operation. Sent unpacks the posted envelope and
 * checks the path, SOAPAction and MessageType, then returns the message so each test can inspect
 * its content. The tests cover sending in both modes, incoming invoices by date and by id,
 * outgoing status, echo ping, three failure answers, CopyIndicator rewriting, a missing setting
 * and the certificate password.
 */
using ERacunConnector.Models;
using ERacunConnector.Providers;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace ERacunConnector.Tests
{
    public class FinaTests
    {
        private const string HeaderNs = "http://fina.hr/eracun/b2b/invoicewebservicecomponents/v0.1";
        private const string SendNs = "http://fina.hr/eracun/b2b/pki/SendB2BOutgoingInvoice/v0.1";
        private const string StatusNs = "http://fina.hr/eracun/b2b/pki/GetB2BOutgoingInvoiceStatus/v0.1";
        private const string EchoNs = "http://fina.hr/eracun/b2b/pki/Echo/v0.1";
        private const string ReceiveNs = "http://fina.hr/eracun/b2b/pki/GetB2BIncomingInvoice/v0.1";
        /// <summary>
        /// These elements have no prefix, so inside Answer they inherit the reply element's default
        /// namespace and end up in the operation's namespace. The InvoiceID 555 is what
        /// SendInvoiceAsync must return as ElectronicId.
        /// </summary>
        private const string Correct = "<B2BOutgoingInvoiceEnvelope><B2BOutgoingInvoiceProcessing><CorrectB2BOutgoingInvoice><InvoiceID>555</InvoiceID>"
            + "</CorrectB2BOutgoingInvoice></B2BOutgoingInvoiceProcessing></B2BOutgoingInvoiceEnvelope>";
        private static readonly XNamespace Header = HeaderNs;
        /// <summary>
        /// A complete incoming envelope whose InvoiceEnvelope is the base64 of a UTF-8 invoice.
        /// Without a prefix, it takes the receive namespace once it is placed inside Answer.
        /// </summary>
        private static readonly string Incoming = "<B2BIncomingInvoiceEnvelope><InvoiceID>9</InvoiceID><SupplierInvoiceID>1-1-1</SupplierInvoiceID>"
            + "<SupplierName>Firma</SupplierName><InvoiceTimestamp>2026-03-04T05:06:07</InvoiceTimestamp><InvoiceEnvelope>"
            + Convert.ToBase64String(Encoding.UTF8.GetBytes("<Invoice>9</Invoice>")) + "</InvoiceEnvelope></B2BIncomingInvoiceEnvelope>";

        /// <summary>
        /// Wraps content in a SOAP envelope under the given reply element, which declares ns as the
        /// default namespace. The MessageAck carries only AckStatus. The default ACCEPTED means
        /// only the failure test has to pass another status.
        /// </summary>
        private static string Answer(string element, string ns, string content, string ackStatus = "ACCEPTED")
        {
            return "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body><" + element + " xmlns=\"" + ns + "\">"
                + "<h:MessageAck xmlns:h=\"" + HeaderNs + "\"><h:AckStatus>" + ackStatus + "</h:AckStatus></h:MessageAck>"
                + content + "</" + element + "></soapenv:Body></soapenv:Envelope>";
        }

        /// <summary>
        /// BaseUrl ends in "fina" with no trailing slash, while Sent expects the path "/fina/". The
        /// provider therefore posts to the base path with a slash added.
        /// </summary>
        private static ERacunConnector Connect(FakeServer server, string key = null, string value = null)
        {
            var options = new ProviderOptions
            {
                BaseUrl = server.Url + "fina",
                AdditionalSettings =
                {
                    ["SupplierId"] = "S-1", ["BuyerId"] = "B-1", ["SendMessageType"] = "9001", ["ReportingMessageType"] = "9002",
                    ["StatusMessageType"] = "9011", ["ReceiveMessageType"] = "9101", ["PingMessageType"] = "9999"
                }
            };
            // Overrides or adds one setting. A null value is stored as null, which the
            // missing-setting test uses to blank out SendMessageType.
            if (key != null)
            {
                options.AdditionalSettings[key] = value;
            }

            return ERacunConnector.Create(ProviderType.Fina, options);
        }

        /// <summary>Checks the SOAP request's transport and returns the message inside its body.</summary>
        private static XElement Sent(FakeServer server, int index, string soapAction, string messageType)
        {
            var request = server.Requests[index];
            Assert.Equal("POST", request.Method);
            Assert.Equal("/fina/", request.Path);
            Assert.Equal(soapAction, request.Headers["SOAPAction"]);
            // Single() at both levels requires the envelope to have exactly one child (Body, with
            // no SOAP Header element) and the body to hold exactly one message element.
            var message = XDocument.Parse(request.Body).Root.Elements().Single().Elements().Single();
            // MessageType is looked up anywhere under the message, in the header namespace, and
            // must occur exactly once.
            Assert.Equal(messageType, message.Descendants(Header + "MessageType").Single().Value);
            return message;
        }

        private static string Value(XElement message, string name)
        {
            // Matches by local name in any namespace and requires exactly one match, so a repeated
            // element fails the test.
            return message.Descendants().Single(e => e.Name.LocalName == name).Value;
        }

        private static string SentPayload(FakeServer server, int index)
        {
            // Finds InvoiceEnvelope anywhere in the posted envelope and decodes it from base64 as
            // UTF-8, giving the invoice XML exactly as sent.
            return Encoding.UTF8.GetString(Convert.FromBase64String(Value(XDocument.Parse(server.Requests[index].Body).Root, "InvoiceEnvelope")));
        }

        /// <summary>
        /// UseReporting picks four things together: the message element, its namespace, the
        /// SOAPAction header and the message type (9001 for a normal send, 9002 for reporting).
        /// </summary>
        [Theory]
        [InlineData(false, SendNs, "SendB2BOutgoingInvoice", "http://fina.hr/eracun/b2b/SendB2BOutgoingInvoice", "9001")]
        [InlineData(true, "http://fina.hr/eracun/b2b/pki/SendB2BOutgoingInvoiceReporting/v0.1", "SendB2BOutgoingInvoiceReporting",
            "http://fina.hr/eracun/b2g/SendB2BOutgoingInvoiceReporting", "9002")]
        public async Task SendPostsTheEncodedInvoiceInTheMessageOfItsMode(bool reporting, string ns, string element, string soapAction, string messageType)
        {
            using (var server = new FakeServer().Answer(Answer(element + "AckMsg", ns, Correct)))
            {
                var invoice = new InvoicePayload { InvoiceNumber = "7-1-1", PayloadXml = "<Invoice>1</Invoice>" };
                // bool.ToString gives "True" or "False", so this is the capitalisation in which
                // the provider must accept the UseReporting setting.
                var result = await Connect(server, "UseReporting", reporting.ToString()).SendInvoiceAsync(invoice);

                var message = Sent(server, 0, soapAction, messageType);
                Assert.Equal(XName.Get(element + "Msg", ns), message.Name);
                Assert.Equal("S-1", message.Element(Header + "HeaderSupplier").Element(Header + "SupplierID").Value);
                var envelope = message.Descendants(XName.Get("B2BOutgoingInvoiceEnvelope", ns)).Single();
                Assert.Equal("7-1-1", envelope.Element(XName.Get("SupplierInvoiceID", ns)).Value);
                Assert.Equal("B-1", envelope.Element(XName.Get("BuyerID", ns)).Value);
                Assert.Equal("<Invoice>1</Invoice>", SentPayload(server, 0));
                Assert.Equal("555", result.ElectronicId);
                Assert.Equal(InvoiceStatusMapper.Sent, result.UnifiedStatusCode);
            }
        }

        [Fact]
        public async Task ReceiveAllSinceTheDateSkipsEnvelopesWithoutAReadablePayload()
        {
            // One envelope has no InvoiceEnvelope and one has text that is not base64. Both are
            // dropped, so only the envelope from Incoming is returned.
            var skipped = "<B2BIncomingInvoiceEnvelope><InvoiceID>10</InvoiceID></B2BIncomingInvoiceEnvelope>"
                + "<B2BIncomingInvoiceEnvelope><InvoiceID>11</InvoiceID><InvoiceEnvelope>not base64!</InvoiceEnvelope></B2BIncomingInvoiceEnvelope>";
            using (var server = new FakeServer().Answer(Answer("GetB2BIncomingInvoiceAckMsg", ReceiveNs, skipped + Incoming)))
            {
                var since = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                var invoice = Assert.Single(await Connect(server).ReceiveInvoicesAsync(since));

                var message = Sent(server, 0, "http://fina.hr/eracun/b2b/GetB2BIncomingInvoice", "9101");
                Assert.Equal(XName.Get("GetB2BIncomingInvoiceMsg", ReceiveNs), message.Name);
                // Receive requests carry the configured BuyerID in HeaderBuyer, whereas send and
                // echo carry SupplierID.
                Assert.Equal("B-1", message.Element(Header + "HeaderBuyer").Element(Header + "BuyerID").Value);
                // A UTC since value is written into From in round-trip form with seven fractional
                // digits and a Z. A date-based list sends no DocumentID.
                Assert.Equal("2026-01-02T03:04:05.0000000Z", Value(message, "From"));
                Assert.Empty(message.Descendants(XName.Get("DocumentID", ReceiveNs)));
                Assert.Equal("9", invoice.ElectronicId);
                Assert.Equal("1-1-1", invoice.InvoiceNumber);
                Assert.Equal("Firma", invoice.SenderName);
                Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), invoice.ReceivedAt);
                Assert.Equal("<Invoice>9</Invoice>", invoice.PayloadXml);
            }
        }

        [Fact]
        public async Task ReceiveOneAsksForTheDocumentId()
        {
            using (var server = new FakeServer().Answer(Answer("GetB2BIncomingInvoiceAckMsg", ReceiveNs, Incoming)))
            {
                // Receiving by id sends DocumentID and leaves out From, which is the reverse of
                // the date-based list above.
                var invoice = Assert.Single(await Connect(server).ReceiveInvoiceAsync("9"));

                var message = Sent(server, 0, "http://fina.hr/eracun/b2b/GetB2BIncomingInvoice", "9101");
                Assert.Equal("9", Value(message, "DocumentID"));
                Assert.Empty(message.Descendants(XName.Get("From", ReceiveNs)));
                Assert.Equal("<Invoice>9</Invoice>", invoice.PayloadXml);
            }
        }

        [Fact]
        public async Task StatusTakesTheLatestDocumentStatusOrElseUnknown()
        {
            // RECEIVING_CONFIRMED has the later timestamp and comes first. It maps to Delivered
            // with provider code "40", and its own text and timestamp become the message and
            // StatusTimestamp.
            var statuses = "<B2BOutgoingInvoiceStatus><SupplierInvoiceID>7-1-1</SupplierInvoiceID>"
                + "<h:DocumentStatus xmlns:h=\"" + HeaderNs + "\"><h:StatusCode>RECEIVING_CONFIRMED</h:StatusCode><h:StatusText>Potvrđeno</h:StatusText>"
                + "<h:StatusTimestamp>2026-03-05T00:00:00</h:StatusTimestamp></h:DocumentStatus>"
                + "<h:DocumentStatus xmlns:h=\"" + HeaderNs + "\"><h:StatusCode>RECEIVED</h:StatusCode><h:StatusText>Zaprimljeno</h:StatusText>"
                + "<h:StatusTimestamp>2026-03-04T00:00:00</h:StatusTimestamp></h:DocumentStatus></B2BOutgoingInvoiceStatus>";
            // The second queued answer has an empty body under the ack, so the second status call
            // returns Unknown with a null ProviderStatusCode.
            using (var server = new FakeServer().Answer(Answer("GetB2BOutgoingInvoiceStatusAckMsg", StatusNs, statuses))
                .Answer(Answer("GetB2BOutgoingInvoiceStatusAckMsg", StatusNs, string.Empty)))
            {
                // IncludeDocumentCurrency set to "false" leaves the DocumentCurrencyCode element
                // out of the status request.
                var connector = Connect(server, "IncludeDocumentCurrency", "false");
                var status = await connector.GetInvoiceStatusAsync("7-1-1");

                var message = Sent(server, 0, "http://fina.hr/eracun/b2b/GetB2BOutgoingInvoiceStatus", "9011");
                Assert.Equal("7-1-1", Value(message, "SupplierInvoiceID"));
                // The call gives only the invoice number, so the provider fills InvoiceYear with
                // the current UTC year.
                Assert.Equal(DateTime.UtcNow.Year.ToString(), Value(message, "InvoiceYear"));
                Assert.Empty(message.Descendants(XName.Get("DocumentCurrencyCode", StatusNs)));
                Assert.Equal("7-1-1", status.InvoiceNumber);
                Assert.Equal(InvoiceStatus.Delivered, status.Status);
                Assert.Equal("40", status.ProviderStatusCode);
                Assert.Equal("Potvrđeno", status.ProviderMessage);
                Assert.Equal(new DateTime(2026, 3, 5), status.StatusTimestamp);

                status = await connector.GetInvoiceStatusAsync("7-1-1");
                Assert.Equal(InvoiceStatus.Unknown, status.Status);
                Assert.Null(status.ProviderStatusCode);
            }
        }

        [Fact]
        public async Task PingSendsEchoAndReturnsTheEcho()
        {
            using (var server = new FakeServer().Answer(Answer("EchoAckMsg", EchoNs, "<EchoData><Echo>ping</Echo></EchoData>")))
            {
                // PingAsync sends "ping" as the Echo text along with the SupplierID, and returns
                // whatever Echo text the answer carries.
                Assert.Equal("ping", await Connect(server).PingAsync());

                var message = Sent(server, 0, "http://fina.hr/eracun/b2b/Echo", "9999");
                Assert.Equal(XName.Get("EchoMsg", EchoNs), message.Name);
                Assert.Equal("S-1", Value(message, "SupplierID"));
                Assert.Equal("ping", Value(message, "Echo"));
            }
        }

        [Fact]
        public async Task AFaultANotAcceptedAckAndARejectedInvoiceThrow()
        {
            var fault = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body><soapenv:Fault>"
                + "<faultstring>Neispravna poruka</faultstring></soapenv:Fault></soapenv:Body></soapenv:Envelope>";
            var incorrect = "<B2BOutgoingInvoiceEnvelope><B2BOutgoingInvoiceProcessing><IncorrectB2BOutgoingInvoice><ErrorCode>E1</ErrorCode>"
                + "<ErrorMessage>Neispravan račun</ErrorMessage></IncorrectB2BOutgoingInvoice></B2BOutgoingInvoiceProcessing></B2BOutgoingInvoiceEnvelope>";
            // The three answers are used in order by the three calls below: a SOAP fault, an ack
            // with status REJECTED, and an IncorrectB2BOutgoingInvoice reply to a send.
            using (var server = new FakeServer().Answer(fault).Answer(Answer("EchoAckMsg", EchoNs, string.Empty, "REJECTED"))
                .Answer(Answer("SendB2BOutgoingInvoiceAckMsg", SendNs, incorrect)))
            {
                var connector = Connect(server);

                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => connector.PingAsync());
                // A fault gives its faultstring after a fixed prefix. A non-accepted ack names the
                // status, and a rejected invoice gives the ErrorCode and ErrorMessage.
                Assert.Equal("FINA SOAP fault: Neispravna poruka", error.Message);
                error = await Assert.ThrowsAsync<InvalidOperationException>(() => connector.PingAsync());
                Assert.StartsWith("FINA returned status 'REJECTED'", error.Message);
                error = await Assert.ThrowsAsync<InvalidOperationException>(() => connector.SendInvoiceAsync(new InvoicePayload { InvoiceNumber = "1", PayloadXml = "<x/>" }));
                Assert.Equal("FINA rejected invoice. Code: E1. Message: Neispravan račun", error.Message);
            }
        }

        [Fact]
        public async Task CopyIndicatorIsReplacedInPlaceOrInsertedAfterId()
        {
            var answer = Answer("SendB2BOutgoingInvoiceAckMsg", SendNs, Correct);
            using (var server = new FakeServer().Answer(answer).Answer(answer))
            {
                var connector = Connect(server, "CopyIndicator", "true");

                // The first payload has no CopyIndicator. One is inserted right after ID, with the
                // same cbc prefix, and before IssueDate. The second payload has CopyIndicator
                // false, which is replaced with true in place. In both cases the original
                // namespace declarations are kept.
                await connector.SendInvoiceAsync(new InvoicePayload { InvoiceNumber = "1", PayloadXml = "<Invoice xmlns=\"urn:i\" xmlns:cbc=\"urn:c\"><cbc:ID>1</cbc:ID><cbc:IssueDate>d</cbc:IssueDate></Invoice>" });
                await connector.SendInvoiceAsync(new InvoicePayload { InvoiceNumber = "1", PayloadXml = "<Invoice xmlns=\"urn:i\"><ID>1</ID><CopyIndicator>false</CopyIndicator></Invoice>" });

                Assert.Equal("<Invoice xmlns=\"urn:i\" xmlns:cbc=\"urn:c\"><cbc:ID>1</cbc:ID><cbc:CopyIndicator>true</cbc:CopyIndicator><cbc:IssueDate>d</cbc:IssueDate></Invoice>", SentPayload(server, 0));
                Assert.Equal("<Invoice xmlns=\"urn:i\"><ID>1</ID><CopyIndicator>true</CopyIndicator></Invoice>", SentPayload(server, 1));
            }
        }

        [Fact]
        public async Task AMissingSettingThrowsNamingItBeforeAnyRequest()
        {
            using (var server = new FakeServer())
            {
                var invoice = new InvoicePayload { InvoiceNumber = "1", PayloadXml = "<x/>" };
                // A null setting counts as missing. The exception names it in quotes and is thrown
                // before any request reaches the server.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Connect(server, "SendMessageType", null).SendInvoiceAsync(invoice));

                Assert.Contains("'SendMessageType'", error.Message);
                Assert.Empty(server.Requests);
            }
        }

        [Fact]
        public void TheCertificatePasswordIsCheckedAndTheRightOneCreatesAConnector()
        {
            // test-certificate.p12 is a self-signed certificate made with openssl, password "right".
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-certificate.p12");

            // EnsureCertificatePassword throws InvalidOperationException for a wrong password.
            // Creating a connector with the right password and the certificate from the test
            // output folder succeeds.
            Assert.Throws<InvalidOperationException>(() => FinaProvider.EnsureCertificatePassword(path, "wrong"));
            var options = new ProviderOptions { BaseUrl = "http://127.0.0.1:1/fina", CertificatePath = path, CertificatePassword = "right" };
            Assert.Equal(ProviderType.Fina, ERacunConnector.Create(ProviderType.Fina, options).ProviderType);
        }
    }
}
