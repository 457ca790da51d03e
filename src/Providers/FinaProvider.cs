/*
 * Connects the application to a SOAP web service for electronic invoices. It can send an invoice,
 * query the status of a sent invoice, fetch incoming invoices and ping the service. Each public
 * method checks its arguments and hands off to a private async method. That method builds a SOAP
 * envelope with a supplier or buyer header whose values come from the string settings in
 * ProviderOptions.AdditionalSettings. It posts the envelope through the single HttpClient made in
 * the constructor, parses the reply, and runs it through EnsureAccepted before reading result
 * elements. Settings are read on every call rather than cached, so a missing required setting only
 * fails the operation that needs it. Outgoing invoice XML travels Base64-encoded, and incoming
 * payloads are found by configurable element names and Base64-decoded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ERacunConnector.Abstractions;
using ERacunConnector.Models;

namespace ERacunConnector.Providers
{
    /// <summary>
    /// An instance keeps only the options and the HttpClient built in the constructor; message IDs,
    /// envelopes and setting values are produced anew for each request.
    /// </summary>
    public sealed class FinaProvider : IERacunProvider
    {
        /// <summary>
        /// SOAP 1.1 envelope namespace, used both to build requests and to find Body and Fault in
        /// replies.
        /// </summary>
        private static readonly XNamespace SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        /// <summary>
        /// Shared header namespace: HeaderSupplier, HeaderBuyer, MessageAck and DocumentStatus
        /// elements are built and looked up here, whatever operation namespace surrounds them.
        /// </summary>
        private static readonly XNamespace HeaderNamespace = "http://fina.hr/eracun/b2b/invoicewebservicecomponents/v0.1";
        private static readonly XNamespace SendNamespace = "http://fina.hr/eracun/b2b/pki/SendB2BOutgoingInvoice/v0.1";
        private static readonly XNamespace ReportingNamespace = "http://fina.hr/eracun/b2b/pki/SendB2BOutgoingInvoiceReporting/v0.1";
        private static readonly XNamespace StatusNamespace = "http://fina.hr/eracun/b2b/pki/GetB2BOutgoingInvoiceStatus/v0.1";
        private static readonly XNamespace EchoNamespace = "http://fina.hr/eracun/b2b/pki/Echo/v0.1";
        /// <summary>
        /// Used for incoming-invoice requests unless the ReceiveNamespace setting holds a non-blank
        /// value.
        /// </summary>
        private static readonly XNamespace DefaultReceiveNamespace = "http://fina.hr/eracun/b2b/pki/GetB2BIncomingInvoice/v0.1";
        /// <summary>
        /// Keys looked up in ProviderOptions.AdditionalSettings; case sensitivity is whatever
        /// comparer that dictionary was built with. MessageAttributes, SpecificationIdentifier and
        /// CopyIndicator also serve directly as XML element names.
        /// </summary>
        private const string SupplierIdSetting = "SupplierId";
        private const string AdditionalSupplierIdSetting = "AdditionalSupplierId";
        private const string ErpIdSetting = "ErpId";
        private const string MessageAttributesSetting = "MessageAttributes";
        private const string BuyerIdSetting = "BuyerId";
        private const string AdditionalBuyerIdSetting = "AdditionalBuyerId";
        private const string XmlStandardSetting = "XmlStandard";
        private const string SpecificationIdentifierSetting = "SpecificationIdentifier";
        private const string CopyIndicatorSetting = "CopyIndicator";
        /// <summary>
        /// Each message-type setting must parse as an integer, but only when the operation that
        /// uses it runs.
        /// </summary>
        private const string SendMessageTypeSetting = "SendMessageType";
        private const string ReportingMessageTypeSetting = "ReportingMessageType";
        private const string StatusMessageTypeSetting = "StatusMessageType";
        private const string ReceiveMessageTypeSetting = "ReceiveMessageType";
        private const string PingMessageTypeSetting = "PingMessageType";
        private const string UseReportingSetting = "UseReporting";
        private const string IncludeDocumentCurrencySetting = "IncludeDocumentCurrency";
        /// <summary>
        /// The Receive* keys let configuration override element names and the SOAP action for the
        /// incoming-invoice request and for parsing its reply; every one has a default in code.
        /// </summary>
        private const string ReceiveNamespaceSetting = "ReceiveNamespace";
        private const string ReceiveRootElementSetting = "ReceiveRootElement";
        private const string ReceiveRequestElementSetting = "ReceiveRequestElement";
        private const string ReceiveFromElementSetting = "ReceiveFromElement";
        private const string ReceiveDocumentIdElementSetting = "ReceiveDocumentIdElement";
        private const string ReceiveSoapActionSetting = "ReceiveSoapAction";
        private const string ReceiveEnvelopeElementSetting = "ReceiveEnvelopeElement";
        private const string ReceiveInvoiceEnvelopeElementSetting = "ReceiveInvoiceEnvelopeElement";
        private const string ReceiveCreditNoteEnvelopeElementSetting = "ReceiveCreditNoteEnvelopeElement";
        private const string ReceiveInvoiceNumberElementSetting = "ReceiveInvoiceNumberElement";
        private const string ReceiveSenderNameElementSetting = "ReceiveSenderNameElement";
        private const string ReceiveTimestampElementSetting = "ReceiveTimestampElement";
        /// <summary>
        /// Created once; every request posts to its BaseAddress, so one provider instance talks to
        /// exactly one endpoint.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ProviderOptions _options;

        /// <summary>
        /// Fails fast on missing options or BaseUrl, loads the optional client certificate, and
        /// fixes the endpoint for the life of the instance.
        /// </summary>
        public FinaProvider(ProviderOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            if (string.IsNullOrWhiteSpace(options.BaseUrl))
            {
                throw new ArgumentException("BaseUrl is required for FINA provider.", nameof(options));
            }

            _options = options;

            // Manual mode means the handler offers only certificates explicitly added to
            // ClientCertificates, not ones picked from the machine store.
            var clientHandler = new WebRequestHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual
            };

            if (!string.IsNullOrWhiteSpace(options.CertificatePath))
            {
                // Checking first turns a wrong password into an InvalidOperationException with a
                // readable message; with a blank password the check does nothing and the
                // certificate is loaded without one.
                EnsureCertificatePassword(options.CertificatePath, options.CertificatePassword);
                var certificate = string.IsNullOrWhiteSpace(options.CertificatePassword)
                    ? new X509Certificate2(options.CertificatePath)
                    : new X509Certificate2(options.CertificatePath, options.CertificatePassword);

                clientHandler.ClientCertificates.Add(certificate);
            }

            _httpClient = new HttpClient(clientHandler)
            {
                BaseAddress = new Uri(options.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute)
            };
        }

        public ProviderType ProviderType => ProviderType.Fina;

        /// <summary>
        /// Not async, so these argument checks throw at the call itself instead of inside the
        /// returned task.
        /// </summary>
        public Task<SendInvoiceResult> SendInvoiceAsync(InvoicePayload invoice, CancellationToken cancellationToken = default)
        {
            if (invoice == null)
            {
                throw new ArgumentNullException(nameof(invoice));
            }

            if (string.IsNullOrWhiteSpace(invoice.PayloadXml))
            {
                throw new ArgumentException("Invoice payload XML is required for FINA.", nameof(invoice));
            }

            if (string.IsNullOrWhiteSpace(invoice.InvoiceNumber))
            {
                throw new ArgumentException("Invoice number is required for FINA.", nameof(invoice));
            }

            return SendInvoiceInternalAsync(invoice, cancellationToken);
        }

        /// <summary>
        /// No validation is needed: a null since simply leaves the From filter out of the request.
        /// </summary>
        public Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoicesAsync(DateTime? since = null, CancellationToken cancellationToken = default)
        {
            return ReceiveInvoicesInternalAsync(since, null, cancellationToken);
        }

        /// <summary>
        /// Because this method is async, the ArgumentException is stored in the returned task
        /// rather than thrown at the call, unlike the other public methods here.
        /// </summary>
        public async Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoiceAsync(string electronicId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(electronicId))
            {
                throw new ArgumentException("ElectronicId is required.", nameof(electronicId));
            }

            return await ReceiveInvoicesInternalAsync(null, electronicId, cancellationToken).ConfigureAwait(false);
        }

        public Task<InvoiceStatusResult> GetInvoiceStatusAsync(string providerInvoiceId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(providerInvoiceId))
            {
                throw new ArgumentException("Provider invoice id is required.", nameof(providerInvoiceId));
            }

            return GetInvoiceStatusInternalAsync(providerInvoiceId, cancellationToken);
        }

        public Task<string> GetApiKeyAsync(CancellationToken cancellationToken = default)
        {
            throw new NotImplementedException("Not implemented");
        }

        public Task<string> PingAsync(CancellationToken cancellationToken = default)
        {
            return PingInternalAsync(cancellationToken);
        }

        /// <summary>
        /// Builds either the plain send or the reporting variant of the outgoing-invoice request,
        /// posts it, and turns the processing result into an ElectronicId or an exception.
        /// </summary>
        private async Task<SendInvoiceResult> SendInvoiceInternalAsync(InvoicePayload invoice, CancellationToken cancellationToken)
        {
            // Reporting is used only when UseReporting parses as true; a missing, blank or
            // unparseable value such as "yes" falls back to the plain send.
            var useReporting = GetOptionalBooleanSetting(UseReportingSetting) == true;
            // Only the message-type setting for the chosen variant has to exist and be an integer.
            var messageType = useReporting ? GetRequiredIntSetting(ReportingMessageTypeSetting) : GetRequiredIntSetting(SendMessageTypeSetting);
            var messageId = CreateMessageId();
            var buyerId = GetRequiredSetting(BuyerIdSetting);
            var additionalBuyerId = GetOptionalSetting(AdditionalBuyerIdSetting);
            var xmlStandard = GetOptionalSetting(XmlStandardSetting) ?? "UBL";
            var specificationIdentifier = GetOptionalSetting(SpecificationIdentifierSetting) ?? "urn:cen.eu:en16931:2017#compliant#urn:mfin.gov.hr:cius-2025:1.0#conformant#urn:mfin.gov.hr:ext2025:1.0";

            // The copy flag is applied before encoding so that it ends up inside the Base64
            // payload, not in the SOAP wrapper.
            var payloadXml = ApplyCopyIndicatorIfNeeded(invoice.PayloadXml);
            // UTF-8 bytes are Base64-encoded; for example "<a/>" becomes "PGEvPg==".
            var encodedPayload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadXml));
            var namespaceToUse = useReporting ? ReportingNamespace : SendNamespace;
            var requestName = useReporting ? "SendB2BOutgoingInvoiceReportingMsg" : "SendB2BOutgoingInvoiceMsg";

            // LINQ to XML skips null content, so AdditionalBuyerID is left out entirely when the
            // setting is blank rather than sent empty.
            var payload = BuildSoapEnvelope(
                new XElement(
                    namespaceToUse + requestName,
                    BuildHeaderSupplier(messageId, messageType),
                    new XElement(
                        namespaceToUse + "Data",
                        new XElement(
                            namespaceToUse + "B2BOutgoingInvoiceEnvelope",
                            new XElement(namespaceToUse + "XMLStandard", xmlStandard),
                            new XElement(namespaceToUse + SpecificationIdentifierSetting, specificationIdentifier),
                            new XElement(namespaceToUse + "SupplierInvoiceID", invoice.InvoiceNumber),
                            new XElement(namespaceToUse + "BuyerID", buyerId),
                            string.IsNullOrWhiteSpace(additionalBuyerId) ? null : new XElement(namespaceToUse + "AdditionalBuyerID", additionalBuyerId),
                            new XElement(namespaceToUse + "InvoiceEnvelope", encodedPayload)))));

            var soapAction = useReporting
                ? "http://fina.hr/eracun/b2g/SendB2BOutgoingInvoiceReporting"
                : "http://fina.hr/eracun/b2b/SendB2BOutgoingInvoice";
            // Non-success HTTP codes throw inside SendSoapRequestAsync; a body that is not XML
            // makes XDocument.Parse throw.
            var responseXml = await SendSoapRequestAsync(soapAction, payload, cancellationToken).ConfigureAwait(false);
            var responseDocument = XDocument.Parse(responseXml);
            // A SOAP fault or a non-accepted MessageAck throws here, before any result element is
            // read.
            EnsureAccepted(responseDocument);

            var responseNamespace = useReporting ? ReportingNamespace : SendNamespace;
            // Each step of the null-conditional chain yields null if that level is absent, so any
            // missing wrapper ends in the exception below.
            var processing = responseDocument.Root?
                .Element(SoapNamespace + "Body")?
                .Element(responseNamespace + (useReporting ? "SendB2BOutgoingInvoiceReportingAckMsg" : "SendB2BOutgoingInvoiceAckMsg"))?
                .Element(responseNamespace + "B2BOutgoingInvoiceEnvelope")?
                .Element(responseNamespace + "B2BOutgoingInvoiceProcessing");

            if (processing == null)
            {
                throw new InvalidOperationException("FINA response did not include processing details.");
            }

            // A CorrectB2BOutgoingInvoice result means the service took the invoice; the returned
            // InvoiceID becomes the ElectronicId and the status starts as Pending.
            var correct = processing.Element(responseNamespace + "CorrectB2BOutgoingInvoice");
            if (correct != null)
            {
                var invoiceId = correct.Element(responseNamespace + "InvoiceID")?.Value;
                if (string.IsNullOrWhiteSpace(invoiceId))
                {
                    throw new InvalidOperationException("FINA response did not include InvoiceID.");
                }

                return new SendInvoiceResult
                {
                    ElectronicId = invoiceId,
                    UnifiedStatusCode = InvoiceStatusMapper.ToUnifiedStatusCode(InvoiceStatus.Pending)
                };
            }

            // A rejection is reported only as an exception carrying the service's code and
            // message; no result object is returned.
            var incorrect = processing.Element(responseNamespace + "IncorrectB2BOutgoingInvoice");
            if (incorrect != null)
            {
                var errorCode = incorrect.Element(responseNamespace + "ErrorCode")?.Value;
                var errorMessage = incorrect.Element(responseNamespace + "ErrorMessage")?.Value;
                throw new InvalidOperationException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "FINA rejected invoice. Code: {0}. Message: {1}",
                        errorCode,
                        errorMessage));
            }

            throw new InvalidOperationException("FINA response did not include invoice processing result.");
        }

        /// <summary>
        /// Queries the status of an invoice by the supplier's own invoice number and maps the
        /// latest reported status to InvoiceStatus.
        /// </summary>
        private async Task<InvoiceStatusResult> GetInvoiceStatusInternalAsync(string supplierInvoiceId, CancellationToken cancellationToken)
        {
            var messageId = CreateMessageId();
            var messageType = GetRequiredIntSetting(StatusMessageTypeSetting);
            // Without an InvoiceYear setting the current UTC year is sent, so right after New Year
            // an invoice from the previous year is queried with the new year.
            var invoiceYear = GetOptionalIntSetting("InvoiceYear") ?? DateTime.UtcNow.Year;
            // The DocumentCurrencyCode element is added only when IncludeDocumentCurrency parses
            // as true; false, missing or unparseable values leave it out.
            var includeCurrency = GetOptionalBooleanSetting(IncludeDocumentCurrencySetting);

            var payload = BuildSoapEnvelope(
                new XElement(
                    StatusNamespace + "GetB2BOutgoingInvoiceStatusMsg",
                    BuildHeaderSupplier(messageId, messageType),
                    new XElement(
                        StatusNamespace + "Data",
                        new XElement(
                            StatusNamespace + "B2BOutgoingInvoiceStatus",
                            new XElement(StatusNamespace + "SupplierInvoiceID", supplierInvoiceId),
                            new XElement(StatusNamespace + "InvoiceYear", invoiceYear),
                            includeCurrency == true ? new XElement(StatusNamespace + "DocumentCurrencyCode", includeCurrency.Value) : null))));

            const string soapAction = "http://fina.hr/eracun/b2b/GetB2BOutgoingInvoiceStatus";
            var responseDocument = XDocument.Parse(await SendSoapRequestAsync(soapAction, payload, cancellationToken).ConfigureAwait(false));
            EnsureAccepted(responseDocument);

            var status = responseDocument.Root?
                .Element(SoapNamespace + "Body")?
                .Element(StatusNamespace + "GetB2BOutgoingInvoiceStatusAckMsg")?
                .Element(StatusNamespace + "B2BOutgoingInvoiceStatus");

            // A reply with no status element is not treated as an error; the caller gets an
            // Unknown result echoing the requested number.
            if (status == null)
            {
                return new InvoiceStatusResult
                {
                    InvoiceNumber = supplierInvoiceId,
                    Status = InvoiceStatus.Unknown,
                    ProviderStatusCode = null,
                    ProviderMessage = "No status returned from FINA.",
                    StatusTimestamp = null
                };
            }

            // DocumentStatus entries sit in the header namespace, not the status namespace;
            // several may be returned, and only the latest is used.
            var documentStatus = SelectLatestStatus(status.Elements(HeaderNamespace + "DocumentStatus"));
            var mappedStatus = MapStatus(documentStatus?.Element(HeaderNamespace + "StatusCode")?.Value);

            // ProviderStatusCode holds the unified code derived from the mapped status, not the
            // raw code sent by the service; the message prefers StatusText and falls back to Note.
            return new InvoiceStatusResult
            {
                InvoiceNumber = status.Element(StatusNamespace + "SupplierInvoiceID")?.Value ?? supplierInvoiceId,
                Status = mappedStatus,
                ProviderStatusCode = InvoiceStatusMapper.ToUnifiedStatusCode(mappedStatus)?.ToString(CultureInfo.InvariantCulture),
                ProviderMessage = documentStatus?.Element(HeaderNamespace + "StatusText")?.Value
                    ?? documentStatus?.Element(HeaderNamespace + "Note")?.Value,
                StatusTimestamp = ParseDate(documentStatus?.Element(HeaderNamespace + "StatusTimestamp")?.Value)
            };
        }

        /// <summary>
        /// Serves both receive entry points: a non-blank electronicId adds a document-ID filter, a
        /// since value adds a From filter, and with neither the request carries an empty inner
        /// element.
        /// </summary>
        private async Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoicesInternalAsync(DateTime? since, string electronicId, CancellationToken cancellationToken)
        {
            var messageId = CreateMessageId();
            var messageType = GetRequiredIntSetting(ReceiveMessageTypeSetting);
            var namespaceValue = GetOptionalSetting(ReceiveNamespaceSetting);
            // A blank ReceiveNamespace setting counts as unset and the default namespace is used.
            var receiveNamespace = string.IsNullOrWhiteSpace(namespaceValue) ? DefaultReceiveNamespace : XNamespace.Get(namespaceValue);
            var requestElementName = GetOptionalSetting(ReceiveRootElementSetting) ?? "GetB2BIncomingInvoiceMsg";
            var requestInner = GetOptionalSetting(ReceiveRequestElementSetting) ?? "B2BIncomingInvoiceRequest";
            var fromElement = GetOptionalSetting(ReceiveFromElementSetting) ?? "From";
            var documentIdElement = GetOptionalSetting(ReceiveDocumentIdElementSetting) ?? "DocumentID";

            var payload = BuildSoapEnvelope(
                new XElement(
                    receiveNamespace + requestElementName,
                    BuildHeaderBuyer(messageId, messageType),
                    new XElement(
                        receiveNamespace + "Data",
                        new XElement(
                            receiveNamespace + requestInner,
                            string.IsNullOrWhiteSpace(electronicId) ? null : new XElement(receiveNamespace + documentIdElement, electronicId),
                            since == null ? null : new XElement(receiveNamespace + fromElement, since.Value.ToString("o", CultureInfo.InvariantCulture))))));

            var soapAction = GetOptionalSetting(ReceiveSoapActionSetting) ?? "http://fina.hr/eracun/b2b/GetB2BIncomingInvoice";

            var responseXml = await SendSoapRequestAsync(soapAction, payload, cancellationToken).ConfigureAwait(false);
            var responseDocument = XDocument.Parse(responseXml);
            EnsureAccepted(responseDocument);

            // May return an empty list when the reply contains no usable envelopes.
            return ExtractIncomingInvoices(responseDocument);
        }

        /// <summary>
        /// Sends a fixed "ping" echo with the supplier header and returns the echoed text, or
        /// "echo" when the reply carries none.
        /// </summary>
        private async Task<string> PingInternalAsync(CancellationToken cancellationToken)
        {
            var messageId = CreateMessageId();
            var messageType = GetRequiredIntSetting(PingMessageTypeSetting);
            var payload = BuildSoapEnvelope(
                new XElement(
                    EchoNamespace + "EchoMsg",
                    BuildHeaderSupplier(messageId, messageType),
                    new XElement(
                        EchoNamespace + "Data",
                        new XElement(
                            EchoNamespace + "EchoData",
                            new XElement(EchoNamespace + "Echo", "ping")))));

            const string soapAction = "http://fina.hr/eracun/b2b/Echo";
            var responseDocument = XDocument.Parse(await SendSoapRequestAsync(soapAction, payload, cancellationToken).ConfigureAwait(false));
            EnsureAccepted(responseDocument);

            var echoValue = responseDocument.Root?
                .Element(SoapNamespace + "Body")?
                .Element(EchoNamespace + "EchoAckMsg")?
                .Element(EchoNamespace + "EchoData")?
                .Element(EchoNamespace + "Echo")?
                .Value;

            return string.IsNullOrWhiteSpace(echoValue) ? "echo" : echoValue;
        }

        /// <summary>
        /// Builds the buyer header in fixed element order; MessageAttributes appears only when that
        /// setting is non-blank.
        /// </summary>
        private XElement BuildHeaderBuyer(string messageId, int messageType)
        {
            var buyerId = GetRequiredSetting(BuyerIdSetting);
            var messageAttributes = GetOptionalSetting(MessageAttributesSetting);

            return new XElement(
                HeaderNamespace + "HeaderBuyer",
                new XElement(HeaderNamespace + "MessageID", messageId),
                new XElement(HeaderNamespace + "BuyerID", buyerId),
                new XElement(HeaderNamespace + "MessageType", messageType.ToString(CultureInfo.InvariantCulture)),
                string.IsNullOrWhiteSpace(messageAttributes) ? null : new XElement(HeaderNamespace + MessageAttributesSetting, messageAttributes));
        }

        /// <summary>
        /// Builds the supplier header; AdditionalSupplierID, ERPID and MessageAttributes are
        /// omitted when their settings are blank, and SupplierId is required.
        /// </summary>
        private XElement BuildHeaderSupplier(string messageId, int messageType)
        {
            var supplierId = GetRequiredSetting(SupplierIdSetting);
            var additionalSupplierId = GetOptionalSetting(AdditionalSupplierIdSetting);
            var erpId = GetOptionalSetting(ErpIdSetting);
            var messageAttributes = GetOptionalSetting(MessageAttributesSetting);

            return new XElement(
                HeaderNamespace + "HeaderSupplier",
                new XElement(HeaderNamespace + "MessageID", messageId),
                new XElement(HeaderNamespace + "SupplierID", supplierId),
                string.IsNullOrWhiteSpace(additionalSupplierId) ? null : new XElement(HeaderNamespace + "AdditionalSupplierID", additionalSupplierId),
                string.IsNullOrWhiteSpace(erpId) ? null : new XElement(HeaderNamespace + "ERPID", erpId),
                new XElement(HeaderNamespace + "MessageType", messageType.ToString(CultureInfo.InvariantCulture)),
                string.IsNullOrWhiteSpace(messageAttributes) ? null : new XElement(HeaderNamespace + MessageAttributesSetting, messageAttributes));
        }

        /// <summary>
        /// Wraps one request element in an envelope that has a Body but no SOAP Header, declaring
        /// the soapenv prefix so serialized element names use it.
        /// </summary>
        private static XDocument BuildSoapEnvelope(XElement body)
        {
            return new XDocument(
                new XElement(
                    SoapNamespace + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soapenv", SoapNamespace),
                    new XElement(SoapNamespace + "Body", body)));
        }

        /// <summary>
        /// Posts the envelope to BaseAddress (the empty relative URI resolves to it) and returns
        /// the raw reply text, throwing on any non-success HTTP status.
        /// </summary>
        private async Task<string> SendSoapRequestAsync(string soapAction, XDocument payload, CancellationToken cancellationToken)
        {
            // Serialized without indentation; parsing of the reply is left to the callers.
            var xml = payload.ToString(SaveOptions.DisableFormatting);
            using (var content = new StringContent(xml, Encoding.UTF8, "text/xml"))
            using (var request = new HttpRequestMessage(HttpMethod.Post, string.Empty) { Content = content })
            {
                // The action string is added as given, with no surrounding quotes.
                request.Headers.Add("SOAPAction", soapAction);
                using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // The body is read before the status check so that the error message can
                    // include what the service returned.
                    var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "FINA SOAP request failed ({0}). Response: {1}",
                                (int)response.StatusCode,
                                responseContent));
                    }

                    return responseContent;
                }
            }
        }

        /// <summary>
        /// Reply checks run in order: a SOAP fault throws first, then the first MessageAck anywhere
        /// in the document is inspected. A reply with no MessageAck at all passes.
        /// </summary>
        private static void EnsureAccepted(XDocument response)
        {
            if (response == null)
            {
                throw new InvalidOperationException("FINA response was empty.");
            }

            var fault = response.Root?.Element(SoapNamespace + "Body")?.Element(SoapNamespace + "Fault");
            if (fault != null)
            {
                throw new InvalidOperationException("FINA SOAP fault: " + fault.Value);
            }

            var ack = response
                .Descendants(HeaderNamespace + "MessageAck")
                .FirstOrDefault();

            if (ack == null)
            {
                return;
            }

            var ackStatus = ack.Element(HeaderNamespace + "AckStatus")?.Value;
            // Comparison ignores case, so "accepted" passes; a MessageAck without an AckStatus
            // element yields null and throws.
            if (!string.Equals(ackStatus, "ACCEPTED", StringComparison.OrdinalIgnoreCase))
            {
                var ackCode = ack.Element(HeaderNamespace + "AckStatusCode")?.Value;
                var ackText = ack.Element(HeaderNamespace + "AckStatusText")?.Value;
                throw new InvalidOperationException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "FINA returned status '{0}' ({1}). {2}",
                        ackStatus,
                        ackCode,
                        ackText));
            }
        }

        /// <summary>
        /// Picks the status element with the greatest parseable StatusTimestamp, and returns null
        /// for an empty sequence.
        /// </summary>
        private static XElement SelectLatestStatus(IEnumerable<XElement> statuses)
        {
            XElement latest = null;
            DateTime latestTimestamp = DateTime.MinValue;

            foreach (var status in statuses)
            {
                var timestamp = ParseDate(status.Element(HeaderNamespace + "StatusTimestamp")?.Value);
                // With >= a later element wins a tie on timestamp. A dated element also replaces
                // an undated one chosen earlier, since any parsed date is at least
                // DateTime.MinValue.
                if (timestamp.HasValue && timestamp.Value >= latestTimestamp)
                {
                    latestTimestamp = timestamp.Value;
                    latest = status;
                }
                else if (latest == null && timestamp == null)
                {
                    latest = status;
                }
            }

            return latest;
        }

        /// <summary>
        /// Scans the whole reply for envelope elements by local name only, ignoring namespace and
        /// case, and turns each one with a decodable payload into a ReceivedInvoice.
        /// </summary>
        private IReadOnlyList<ReceivedInvoice> ExtractIncomingInvoices(XDocument response)
        {
            var results = new List<ReceivedInvoice>();

            var envelopeElementName = GetOptionalSetting(ReceiveEnvelopeElementSetting) ?? "B2BIncomingInvoiceEnvelope";
            var invoiceEnvelopeName = GetOptionalSetting(ReceiveInvoiceEnvelopeElementSetting) ?? "InvoiceEnvelope";
            var creditNoteEnvelopeName = GetOptionalSetting(ReceiveCreditNoteEnvelopeElementSetting) ?? "CreditNoteEnvelope";
            var invoiceNumberElement = GetOptionalSetting(ReceiveInvoiceNumberElementSetting) ?? "SupplierInvoiceID";
            var senderNameElement = GetOptionalSetting(ReceiveSenderNameElementSetting) ?? "SupplierName";
            var timestampElement = GetOptionalSetting(ReceiveTimestampElementSetting) ?? "InvoiceTimestamp";

            // The configured envelope name and the fixed name IncomingInvoiceEnvelope are both
            // accepted, in any namespace.
            foreach (var envelope in response.Descendants().Where(element =>
                string.Equals(element.Name.LocalName, envelopeElementName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(element.Name.LocalName, "IncomingInvoiceEnvelope", StringComparison.OrdinalIgnoreCase)))
            {
                // Takes the first descendant, in document order, whose name matches either
                // configured payload name or either built-in default.
                var encodedPayload = envelope
                    .Descendants()
                    .FirstOrDefault(element =>
                        string.Equals(element.Name.LocalName, invoiceEnvelopeName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(element.Name.LocalName, creditNoteEnvelopeName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(element.Name.LocalName, "InvoiceEnvelope", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(element.Name.LocalName, "CreditNoteEnvelope", StringComparison.OrdinalIgnoreCase));

                // Envelopes without a payload, or whose payload is not valid Base64, are skipped
                // silently instead of failing the whole batch.
                if (encodedPayload == null || string.IsNullOrWhiteSpace(encodedPayload.Value))
                {
                    continue;
                }

                var decoded = DecodeBase64(encodedPayload.Value);
                if (string.IsNullOrWhiteSpace(decoded))
                {
                    continue;
                }

                // Missing text fields become empty strings, and a missing or unparseable timestamp
                // becomes the current UTC time, so every returned item has non-null values.
                results.Add(new ReceivedInvoice
                {
                    ElectronicId = FindValue(envelope, "InvoiceID", "DocumentID") ?? string.Empty,
                    InvoiceNumber = FindValue(envelope, invoiceNumberElement, "InvoiceID", "DocumentID") ?? string.Empty,
                    SenderName = FindValue(envelope, senderNameElement, "SupplierPartyName", "SenderBusinessName") ?? string.Empty,
                    ReceivedAt = ParseDate(FindValue(envelope, timestampElement, "ReceivedTimestamp", "StatusTimestamp")) ?? DateTime.UtcNow,
                    PayloadXml = decoded
                });
            }

            return results;
        }

        /// <summary>
        /// Returns null for blank or malformed Base64 rather than throwing; surrounding whitespace
        /// is trimmed first. Bytes that are not valid UTF-8 become replacement characters instead
        /// of raising an error.
        /// </summary>
        private static string DecodeBase64(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            try
            {
                var bytes = Convert.FromBase64String(value.Trim());
                return Encoding.UTF8.GetString(bytes);
            }
            catch (FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the names in order and returns the first non-blank text found. For each name only
        /// the first matching descendant is checked; if it is blank the next name is tried, not
        /// later elements with the same name.
        /// </summary>
        private static string FindValue(XElement container, params string[] names)
        {
            foreach (var name in names)
            {
                var element = container
                    .Descendants()
                    .FirstOrDefault(item => string.Equals(item.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));

                if (element == null)
                {
                    continue;
                }

                // XElement.Value joins all nested text, so a match with child elements returns
                // their combined text.
                if (!string.IsNullOrWhiteSpace(element.Value))
                {
                    return element.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Missing, empty and whitespace-only values all count as absent and throw with the key in
        /// the message.
        /// </summary>
        private string GetRequiredSetting(string key)
        {
            var value = GetOptionalSetting(key);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(
                    string.Format(CultureInfo.InvariantCulture, "FINA setting '{0}' is required.", key));
            }

            return value;
        }

        /// <summary>
        /// A null AdditionalSettings dictionary makes every setting absent, and so every required
        /// one fails.
        /// </summary>
        private string GetOptionalSetting(string key)
        {
            if (_options.AdditionalSettings == null)
            {
                return null;
            }

            return _options.AdditionalSettings.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// Does nothing when the password is blank. Otherwise it loads and immediately disposes the
        /// certificate only to test it, wrapping any failure, including a missing file, in
        /// InvalidOperationException.
        /// </summary>
        public static void EnsureCertificatePassword(string certificatePath, string certificatePassword)
        {
            if (string.IsNullOrWhiteSpace(certificatePassword))
            {
                return;
            }

            try
            {
                using (new X509Certificate2(certificatePath, certificatePassword))
                {
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    "Certificate password is invalid or the certificate cannot be loaded.",
                    ex);
            }
        }

        /// <summary>
        /// NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 12 " parses,
        /// while "1,2" or "12.0" throws.
        /// </summary>
        private int GetRequiredIntSetting(string key)
        {
            var value = GetRequiredSetting(key);
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue))
            {
                throw new InvalidOperationException(
                    string.Format(CultureInfo.InvariantCulture, "FINA setting '{0}' must be an integer.", key));
            }

            return intValue;
        }

        /// <summary>
        /// An unparseable value is treated the same as a missing one, with no error raised.
        /// </summary>
        private int? GetOptionalIntSetting(string key)
        {
            var value = GetOptionalSetting(key);
            return string.IsNullOrWhiteSpace(value) ||
                   !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue)
                ? (int?)null
                : intValue;
        }

        /// <summary>
        /// bool.TryParse accepts "true" and "false" in any case with surrounding whitespace; values
        /// such as "1" or "yes" give null, the same as unset.
        /// </summary>
        private bool? GetOptionalBooleanSetting(string key)
        {
            var value = GetOptionalSetting(key);
            return string.IsNullOrWhiteSpace(value) || !bool.TryParse(value, out var boolValue)
                ? (bool?)null
                : boolValue;
        }

        /// <summary>
        /// With the CopyIndicator setting unset the original string is returned untouched.
        /// Otherwise the document is reparsed and reserialized without formatting, so the result
        /// loses any XML declaration.
        /// </summary>
        private string ApplyCopyIndicatorIfNeeded(string payloadXml)
        {
            var copyIndicatorValue = GetOptionalBooleanSetting(CopyIndicatorSetting);
            if (copyIndicatorValue == null)
            {
                return payloadXml;
            }

            XDocument document;
            try
            {
                // Whitespace is preserved so that text content and layout inside the invoice stay
                // as they were apart from the inserted element.
                document = XDocument.Parse(payloadXml, LoadOptions.PreserveWhitespace);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("FINA payload XML could not be parsed to apply CopyIndicator.", ex);
            }

            var root = document.Root;
            if (root == null)
            {
                return payloadXml;
            }

            // Only direct children of the root are searched, by exact case-sensitive local name in
            // any namespace; an existing element just has its value overwritten.
            var existingCopyIndicator = root.Elements()
                .FirstOrDefault(element => string.Equals(element.Name.LocalName, CopyIndicatorSetting, StringComparison.Ordinal));
            if (existingCopyIndicator != null)
            {
                existingCopyIndicator.Value = copyIndicatorValue.Value ? "true" : "false";
                return document.ToString(SaveOptions.DisableFormatting);
            }

            var idElement = root.Elements().FirstOrDefault(element => string.Equals(element.Name.LocalName, "ID", StringComparison.Ordinal));
            var issueDateElement = root.Elements().FirstOrDefault(element => string.Equals(element.Name.LocalName, "IssueDate", StringComparison.Ordinal));
            // The new element takes the namespace of its ID or IssueDate sibling (cbc in UBL), and
            // the root's namespace only when neither is there.
            var copyIndicatorElement = new XElement(((idElement ?? issueDateElement)?.Name.Namespace ?? root.Name.Namespace) + CopyIndicatorSetting, copyIndicatorValue.Value ? "true" : "false");

            // Placement order: right after ID; failing that, right before IssueDate; failing both,
            // as the root's last child. For example, a root with IssueDate but no ID gets the new
            // element just ahead of IssueDate.
            if (idElement != null)
            {
                idElement.AddAfterSelf(copyIndicatorElement);
            }
            else if (issueDateElement != null)
            {
                issueDateElement.AddBeforeSelf(copyIndicatorElement);
            }
            else
            {
                root.Add(copyIndicatorElement);
            }

            return document.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Parses with the invariant culture and returns null for blank or unparseable text. Values
        /// without an offset are taken as local time; values with an offset or "Z" are converted to
        /// local time.
        /// </summary>
        private static DateTime? ParseDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
                ? parsed
                : (DateTime?)null;
        }

        /// <summary>
        /// Input is trimmed and upper-cased, so " received " maps to Pending. Any unlisted code
        /// maps to Unknown.
        /// </summary>
        private static InvoiceStatus MapStatus(string statusCode)
        {
            if (string.IsNullOrWhiteSpace(statusCode))
            {
                return InvoiceStatus.Unknown;
            }

            switch (statusCode.Trim().ToUpperInvariant())
            {
                case "RECEIVED":
                    return InvoiceStatus.Pending;
                case "RECEIVING_CONFIRMED":
                    return InvoiceStatus.Delivered;
                case "APPROVED":
                    return InvoiceStatus.Accepted;
                case "REJECTED":
                    return InvoiceStatus.Rejected;
                // The payment statuses map to Delivered, the same as RECEIVING_CONFIRMED.
                case "PAYMENT_RECEIVED":
                case "PAYMENT_FULFILLED":
                case "PAYMENT_PARTIALLY_FULFILLED":
                    return InvoiceStatus.Delivered;
                default:
                    return InvoiceStatus.Unknown;
            }
        }

        /// <summary>
        /// A fresh identifier for each request: 32 hexadecimal digits with no hyphens.
        /// </summary>
        private static string CreateMessageId()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
