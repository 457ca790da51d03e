/*
 * Implements IERacunProvider against the Moj eRačun HTTP API. Each operation except PingAsync
 * builds a JSON request carrying the username, password and AdditionalSettings values, posts it
 * through PostJsonAsync and maps the reply into the shared models. All calls go through one
 * HttpClient built in the constructor, so its base address and optional X-API-KEY header apply to
 * every request. ReadResponseContentAsync turns any non-success status into an
 * InvalidOperationException, and the queryInbox and queryOutbox replies are parsed by
 * DeserializeDocuments. Provider status ids pass through MapStatus and then InvoiceStatusMapper to
 * give the unified codes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ERacunConnector.Abstractions;
using ERacunConnector.Models;

namespace ERacunConnector.Providers
{
    public sealed partial class MojERacunProvider : IERacunProvider
    {
        /// <summary>
        /// These keys are looked up in ProviderOptions.AdditionalSettings. CompanyId and SoftwareId
        /// must be present and non-blank, while CompanyBu may be missing and is then left null in
        /// the request.
        /// </summary>
        private const string CompanyIdSetting = "CompanyId";
        private const string CompanyBuSetting = "CompanyBu";
        private const string SoftwareIdSetting = "SoftwareId";
        /// <summary>
        /// Used only to format the From filter for queryInbox. The format has no fraction or zone,
        /// so milliseconds and the DateTime's Kind are lost.
        /// </summary>
        private const string DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss";

        /// <summary>
        /// Read on every request, so credentials and settings are checked when an operation runs,
        /// not when the provider is constructed.
        /// </summary>
        private readonly ProviderOptions _options;
        /// <summary>
        /// Created once per provider and shared by every call; its base address and default headers
        /// are fixed in the constructor.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// The shape of the Ping reply; only Status is read.
        /// </summary>
        private sealed class PingResponse
        {
            public string? Status { get; set; }
            public string? Message { get; set; }
        }

        /// <summary>
        /// The body for apis/v2/send; File carries the invoice XML as a string.
        /// </summary>
        private sealed class SendRequest
        {
            public string? Username { get; set; }
            public string? Password { get; set; }
            public string? CompanyId { get; set; }
            public string? CompanyBu { get; set; }
            public string? SoftwareId { get; set; }
            public string? File { get; set; }
        }

        /// <summary>
        /// ElectronicId is an int, so a reply without it deserializes to 0, which
        /// SendInvoiceInternalAsync treats as failure.
        /// </summary>
        private sealed class SendResponse
        {
            public int ElectronicId { get; set; }
            public string? DocumentNr { get; set; }
            public int StatusId { get; set; }
            public string? StatusName { get; set; }
        }

        /// <summary>
        /// The body for queryInbox; From holds the formatted since value, or null when none was
        /// given.
        /// </summary>
        private sealed class QueryInboxRequest
        {
            public string? Username { get; set; }
            public string? Password { get; set; }
            public string? CompanyId { get; set; }
            public string? CompanyBu { get; set; }
            public string? SoftwareId { get; set; }
            public string? From { get; set; }
        }

        /// <summary>
        /// The body for queryOutbox, used to look up one sent document by its ElectronicId.
        /// </summary>
        private sealed class QueryOutboxRequest
        {
            public string? Username { get; set; }
            public string? Password { get; set; }
            public string? CompanyId { get; set; }
            public string? CompanyBu { get; set; }
            public string? SoftwareId { get; set; }
            public int? ElectronicId { get; set; }
        }

        /// <summary>
        /// The body for apis/v2/receive, naming the document to download by its ElectronicId.
        /// </summary>
        private sealed class ReceiveRequest
        {
            public string? Username { get; set; }
            public string? Password { get; set; }
            public string? CompanyId { get; set; }
            public string? CompanyBu { get; set; }
            public string? SoftwareId { get; set; }
            public int ElectronicId { get; set; }
        }

        /// <summary>
        /// One document entry returned by queryInbox or queryOutbox. Dates stay strings until
        /// ParseDate reads them, and StatusId is nullable, so a missing status becomes 0 and then
        /// Unknown.
        /// </summary>
        private sealed class QueryDocumentResponse
        {
            public int ElectronicId { get; set; }
            public string? DocumentNr { get; set; }
            public string? StatusName { get; set; }
            public int? StatusId { get; set; }
            public string? SenderBusinessName { get; set; }
            public string? Updated { get; set; }
            public string? Delivered { get; set; }
        }

        /// <summary>
        /// Throws ArgumentNullException for null options and ArgumentException for a blank BaseUrl.
        /// A BaseUrl that is not an absolute URI makes the Uri constructor throw.
        /// </summary>
        public MojERacunProvider(ProviderOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));

            if (string.IsNullOrWhiteSpace(options.BaseUrl))
            {
                throw new ArgumentException("BaseUrl is required for Moj eRačun provider.", nameof(options));
            }

            // Trimming and then re-adding exactly one slash makes relative paths such as
            // apis/v2/send append to the base. For a base path ending in /api with no slash,
            // relative resolution would replace the api segment instead.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(options.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute)
            };

            // The header is added only for a non-blank ApiKey, and it then goes out with every
            // request, including Ping.
            if (!string.IsNullOrWhiteSpace(options.ApiKey))
            {
                _httpClient.DefaultRequestHeaders.Add("X-API-KEY", options.ApiKey);
            }
        }

        public ProviderType ProviderType => ProviderType.MojERacun;

        /// <summary>
        /// This method is not async, so a null invoice or a blank PayloadXml throws at the call
        /// itself rather than inside the returned task. InvoiceNumber is not sent.
        /// </summary>
        public Task<SendInvoiceResult> SendInvoiceAsync(InvoicePayload invoice, CancellationToken cancellationToken = default)
        {
            if (invoice == null)
            {
                throw new ArgumentNullException(nameof(invoice));
            }

            if (string.IsNullOrWhiteSpace(invoice.PayloadXml))
            {
                throw new ArgumentException("Invoice payload XML is required for Moj eRačun.", nameof(invoice));
            }

            // The ! only silences the compiler; the whitespace check above has already excluded
            // null.
            return SendInvoiceInternalAsync(invoice.PayloadXml!, cancellationToken);
        }

        /// <summary>
        /// No arguments are checked; a null since queries with a null From.
        /// </summary>
        public Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoicesAsync(DateTime? since = null, CancellationToken cancellationToken = default)
        {
            return ReceiveInvoicesInternalAsync(since, cancellationToken);
        }

        /// <summary>
        /// The id must parse as an Int32 under invariant rules. NumberStyles.Integer allows
        /// surrounding spaces and a sign, so " 42 " becomes 42, while "4.2" or a value above
        /// int.MaxValue throws ArgumentException at the call.
        /// </summary>
        public Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoiceAsync(string electronicId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(electronicId))
            {
                throw new ArgumentException("ElectronicId is required.", nameof(electronicId));
            }

            if (!int.TryParse(electronicId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                throw new ArgumentException("ElectronicId must be a numeric value for Moj eRačun.", nameof(electronicId));
            }

            return ReceiveInvoiceInternalAsync(parsed, cancellationToken);
        }

        /// <summary>
        /// Only blank ids are rejected here. The numeric check happens in the async internal
        /// method, so a non-numeric id surfaces as a faulted task rather than a direct throw.
        /// </summary>
        public Task<InvoiceStatusResult> GetInvoiceStatusAsync(string providerInvoiceId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(providerInvoiceId))
            {
                throw new ArgumentException("Provider invoice id is required.", nameof(providerInvoiceId));
            }

            return GetInvoiceStatusInternalAsync(providerInvoiceId, cancellationToken);
        }

        /// <summary>
        /// Sends a GET with no request body, so only the base address and the optional X-API-KEY
        /// header identify the caller. A non-success status throws in ReadResponseContentAsync, and
        /// a non-JSON body makes Deserialize throw.
        /// </summary>
        public async Task<string> PingAsync(CancellationToken cancellationToken = default)
        {
            using (var response = await _httpClient.GetAsync("apis/v2/Ping/", cancellationToken).ConfigureAwait(false))
            {
                var json = await ReadResponseContentAsync(response).ConfigureAwait(false);
                var result = Deserialize<PingResponse>(json);

                // Falls back to the raw body when the response is empty or has no Status, so
                // callers still see something readable.
                return result == null || string.IsNullOrWhiteSpace(result.Status) ? json : result.Status!;
            }
        }

        /// <summary>
        /// Posts the XML with credentials to apis/v2/send and returns the ElectronicId as an
        /// invariant string plus the unified code. A reply without an ElectronicId ends in an
        /// InvalidOperationException whose message carries any provider error text extracted below.
        /// </summary>
        private async Task<SendInvoiceResult> SendInvoiceInternalAsync(string payloadXml, CancellationToken cancellationToken)
        {
            // A missing Username, Password, CompanyId or SoftwareId throws
            // InvalidOperationException before any HTTP call is made.
            var request = new SendRequest
            {
                Username = GetRequiredOption(_options.Username, "Username"),
                Password = GetRequiredOption(_options.Password, "Password"),
                CompanyId = GetRequiredSetting(CompanyIdSetting),
                CompanyBu = GetOptionalSetting(CompanyBuSetting),
                SoftwareId = GetRequiredSetting(SoftwareIdSetting),
                File = payloadXml
            };

            var responseJson = await PostJsonAsync("apis/v2/send", request, cancellationToken).ConfigureAwait(false);
            // Deserialize runs outside the try below, so a body that is not valid JSON for
            // SendResponse throws a Json.NET exception instead of the InvalidOperationException.
            // An empty body yields null and takes the failure path.
            var response = Deserialize<SendResponse>(responseJson);

            // A value of 0 also covers a JSON reply with no ElectronicId property, because the int
            // field keeps its default.
            if (response == null || response.ElectronicId == 0)
            {
                string? errorDetail = null;
                try
                {
                    // For an empty body this Parse throws, and the catch leaves errorDetail null,
                    // so only the fixed message is thrown.
                    var token = JToken.Parse(responseJson);
                    // The first entry of File.Messages holds the errors as one semicolon-separated
                    // string. When that entry is absent or blank, File.Value is used instead.
                    var fileNode = token.SelectToken("File.Messages[0]")?.ToString();
                    if (!string.IsNullOrWhiteSpace(fileNode))
                    {
                        const string UblHeader = "XML nije prošao UBL provjeru valjanosti sa sljedećim pogreškama:";
                        const string TraceMarker = "Trace";

                        // Checked once on the whole text. The header is stripped from the pieces
                        // only when the full message began with it, and it is then put back once
                        // at the top of the result.
                        bool hasUblHeader = fileNode!.StartsWith(UblHeader, StringComparison.Ordinal);
                        // Worked case, with H as the header: "H e1; e1 Trace x; e2" splits into "H
                        // e1", "e1 Trace x" and "e2". Cleanup turns these into "e1", "e1" and
                        // "e2", the set keeps "e1" and "e2", and the detail becomes H, e1 and e2
                        // on separate lines.
                        var rawMessages = fileNode.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        // Collapses messages that are identical after trimming and trace removal;
                        // comparison is ordinal, so pieces that differ only in case are both kept.
                        var seenMessages = new HashSet<string>(StringComparer.Ordinal);

                        foreach (var rawMessage in rawMessages)
                        {
                            var message = rawMessage?.Trim() ?? string.Empty;
                            if (message.Length == 0)
                            {
                                continue;
                            }

                            // Cuts at the first "Trace" in any letter case, dropping it and
                            // everything after it from that piece.
                            int traceIndex = message.IndexOf(TraceMarker, StringComparison.OrdinalIgnoreCase);
                            if (traceIndex >= 0)
                            {
                                message = message.Substring(0, traceIndex).Trim();
                            }

                            if (hasUblHeader && message.StartsWith(UblHeader, StringComparison.Ordinal))
                            {
                                message = message.Substring(UblHeader.Length).Trim();
                            }

                            if (message.Length > 0)
                            {
                                seenMessages.Add(message);
                            }
                        }

                        // If every piece was empty after cleanup, errorDetail stays null even
                        // though File.Messages[0] had text.
                        if (seenMessages.Count > 0)
                        {
                            var joined = string.Join(Environment.NewLine, seenMessages);
                            errorDetail = hasUblHeader ? UblHeader + Environment.NewLine + joined : joined;
                        }
                    }
                    else
                    {
                        // Reached only when File.Messages[0] is absent or blank.
                        var messageValue = token.SelectToken("File.Value")?.ToString();
                        if (!string.IsNullOrWhiteSpace(messageValue))
                        {
                            errorDetail = messageValue;
                        }
                    }
                }
                catch
                {
                    // ignore JSON parsing errors and fall back to original message
                }

                // When errorDetail is present, it is appended on a new line after this fixed text.
                var exceptionMessage = "Moj eRačun send response did not contain ElectronicId.";
                if (!string.IsNullOrWhiteSpace(errorDetail))
                {
                    exceptionMessage += Environment.NewLine + errorDetail;
                }

                throw new InvalidOperationException(exceptionMessage);
            }

            // Trace: StatusId 20 maps to Pending and then to unified 30, and StatusId 30 maps to
            // Accepted and then to 45. An id outside MapStatus gives Unknown and a null
            // UnifiedStatusCode.
            var status = MapStatus(response.StatusId);
            return new SendInvoiceResult
            {
                ElectronicId = response.ElectronicId.ToString(CultureInfo.InvariantCulture),
                UnifiedStatusCode = InvoiceStatusMapper.ToUnifiedStatusCode(status)
            };
        }

        /// <summary>
        /// Makes one queryInbox call and then one receive call per listed document, each awaited in
        /// turn, so n documents cost n+1 requests. A failure on any receive throws and discards the
        /// invoices gathered so far.
        /// </summary>
        private async Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoicesInternalAsync(DateTime? since, CancellationToken cancellationToken)
        {
            // since is formatted with DateTimeFormat under invariant culture, so a time of
            // 14:07:09.500 is sent as T14:07:09 with the half second dropped.
            var request = new QueryInboxRequest
            {
                Username = GetRequiredOption(_options.Username, "Username"),
                Password = GetRequiredOption(_options.Password, "Password"),
                CompanyId = GetRequiredSetting(CompanyIdSetting),
                CompanyBu = GetOptionalSetting(CompanyBuSetting),
                SoftwareId = GetRequiredSetting(SoftwareIdSetting),
                From = since.HasValue ? since.Value.ToString(DateTimeFormat, CultureInfo.InvariantCulture) : null
            };

            var responseJson = await PostJsonAsync("apis/v2/queryInbox", request, cancellationToken).ConfigureAwait(false);
            var documents = DeserializeDocuments(responseJson);

            var results = new List<ReceivedInvoice>();

            foreach (var document in documents)
            {
                // Entries without an ElectronicId, which deserialize as 0, are skipped because
                // there is nothing to pass to receive.
                if (document.ElectronicId == 0)
                {
                    continue;
                }

                // Credentials and settings are read again for every document and have the same
                // values each time.
                var receiveRequest = new ReceiveRequest
                {
                    Username = GetRequiredOption(_options.Username, "Username"),
                    Password = GetRequiredOption(_options.Password, "Password"),
                    CompanyId = GetRequiredSetting(CompanyIdSetting),
                    CompanyBu = GetOptionalSetting(CompanyBuSetting),
                    SoftwareId = GetRequiredSetting(SoftwareIdSetting),
                    ElectronicId = document.ElectronicId
                };

                // The raw body of the receive reply is stored as PayloadXml without any parsing.
                var xml = await PostJsonAsync("apis/v2/receive", receiveRequest, cancellationToken).ConfigureAwait(false);
                // ReceivedAt comes from Updated through ParseDate; a missing or unparseable value
                // falls back to DateTime.UtcNow, so the Kind is Local or Utc depending on the
                // branch taken.
                results.Add(new ReceivedInvoice
                {
                    ElectronicId = document.ElectronicId.ToString(CultureInfo.InvariantCulture),
                    InvoiceNumber = document.DocumentNr ?? string.Empty,
                    ReceivedAt = ParseDate(document.Updated) ?? DateTime.UtcNow,
                    SenderName = document.SenderBusinessName ?? string.Empty,
                    PayloadXml = xml
                });
            }

            return results;
        }

        /// <summary>
        /// Finds the document by scanning the whole unfiltered inbox and then downloads it. An id
        /// absent from the inbox gives an empty list rather than an exception, and a match gives
        /// exactly one entry.
        /// </summary>
        private async Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoiceInternalAsync(int electronicId, CancellationToken cancellationToken)
        {
            var queryRequest = new QueryInboxRequest
            {
                Username = GetRequiredOption(_options.Username, "Username"),
                Password = GetRequiredOption(_options.Password, "Password"),
                CompanyId = GetRequiredSetting(CompanyIdSetting),
                CompanyBu = GetOptionalSetting(CompanyBuSetting),
                SoftwareId = GetRequiredSetting(SoftwareIdSetting),
                From = null
            };

            var queryResponse = await PostJsonAsync("apis/v2/queryInbox", queryRequest, cancellationToken).ConfigureAwait(false);
            var documents = DeserializeDocuments(queryResponse);

            QueryDocumentResponse? targetDocument = null;
            foreach (var document in documents)
            {
                // The first entry with a matching ElectronicId wins, and any later duplicates are
                // ignored.
                if (document != null && document.ElectronicId == electronicId)
                {
                    targetDocument = document;
                    break;
                }
            }

            if (targetDocument == null)
            {
                return new List<ReceivedInvoice>();
            }

            var receiveRequest = new ReceiveRequest
            {
                Username = GetRequiredOption(_options.Username, "Username"),
                Password = GetRequiredOption(_options.Password, "Password"),
                CompanyId = GetRequiredSetting(CompanyIdSetting),
                CompanyBu = GetOptionalSetting(CompanyBuSetting),
                SoftwareId = GetRequiredSetting(SoftwareIdSetting),
                ElectronicId = electronicId
            };

            // Uses the caller's parsed id, which the match above has confirmed is listed in the
            // inbox.
            var xml = await PostJsonAsync("apis/v2/receive", receiveRequest, cancellationToken).ConfigureAwait(false);

            return new List<ReceivedInvoice>
            {
                new ReceivedInvoice
                {
                    ElectronicId = electronicId.ToString(CultureInfo.InvariantCulture),
                    InvoiceNumber = targetDocument.DocumentNr ?? string.Empty,
                    ReceivedAt = ParseDate(targetDocument.Updated) ?? DateTime.UtcNow,
                    SenderName = targetDocument.SenderBusinessName ?? string.Empty,
                    PayloadXml = xml
                }
            };
        }

        /// <summary>
        /// Re-parses the id with the same Int32 rules as ReceiveInvoiceAsync; a failure throws
        /// here, inside the returned task.
        /// </summary>
        private async Task<InvoiceStatusResult> GetInvoiceStatusInternalAsync(string providerInvoiceId, CancellationToken cancellationToken)
        {
            if (!int.TryParse(providerInvoiceId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var electronicId))
            {
                throw new ArgumentException("Provider invoice id must be a numeric ElectronicId value.", nameof(providerInvoiceId));
            }

            var request = new QueryOutboxRequest
            {
                Username = GetRequiredOption(_options.Username, "Username"),
                Password = GetRequiredOption(_options.Password, "Password"),
                CompanyId = GetRequiredSetting(CompanyIdSetting),
                CompanyBu = GetOptionalSetting(CompanyBuSetting),
                SoftwareId = GetRequiredSetting(SoftwareIdSetting),
                ElectronicId = electronicId
            };

            // Only the first returned document is used, whether queryOutbox replies with an array
            // or with a single object.
            var responseJson = await PostJsonAsync("apis/v2/queryOutbox", request, cancellationToken).ConfigureAwait(false);
            var documents = DeserializeDocuments(responseJson);
            var document = documents.Count > 0 ? documents[0] : null;

            // A blank body, a JSON value that is neither an array nor an object, or an empty array
            // all end here with Status Unknown.
            if (document == null)
            {
                return new InvoiceStatusResult
                {
                    InvoiceNumber = string.Empty,
                    Status = InvoiceStatus.Unknown,
                    ProviderStatusCode = null,
                    ProviderMessage = "No status returned from Moj eRačun.",
                    StatusTimestamp = null
                };
            }

            // A missing StatusId becomes 0, which MapStatus treats as Unknown.
            var mappedStatus = MapStatus(document.StatusId ?? 0);
            // ProviderStatusCode gets the unified code, not the raw StatusId: StatusId 70 maps to
            // Delivered and is reported as "40", while Unknown leaves it null. StatusTimestamp
            // prefers Updated and falls back to Delivered.
            return new InvoiceStatusResult
            {
                InvoiceNumber = document.DocumentNr ?? string.Empty,
                Status = mappedStatus,
                ProviderStatusCode = InvoiceStatusMapper.ToUnifiedStatusCode(mappedStatus)?.ToString(CultureInfo.InvariantCulture),
                ProviderMessage = document.StatusName,
                StatusTimestamp = ParseDate(document.Updated) ?? ParseDate(document.Delivered)
            };
        }

        /// <summary>
        /// Serializes the request object with Json.NET, posts it as UTF-8 application/json to a
        /// path relative to the base address and returns the body once read. Both the content and
        /// the response are disposed afterwards.
        /// </summary>
        private async Task<string> PostJsonAsync(string path, object payload, CancellationToken cancellationToken)
        {
            var json = JsonConvert.SerializeObject(payload);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await _httpClient.PostAsync(path, content, cancellationToken).ConfigureAwait(false))
            {
                return await ReadResponseContentAsync(response).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The body is read before the status check so that the error can include it. For example,
        /// a 500 reply yields "Moj eRačun request failed (500). Response: " followed by the body.
        /// </summary>
        private async Task<string> ReadResponseContentAsync(HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Moj eRačun request failed ({0}). Response: {1}",
                    (int)response.StatusCode,
                    body));
            }

            return body;
        }

        /// <summary>
        /// A null, empty or whitespace body returns default(T), which is null for the reply classes
        /// here, instead of throwing. Any other text goes to Json.NET, which throws on malformed
        /// JSON.
        /// </summary>
        private T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default!;
            }

            return JsonConvert.DeserializeObject<T>(json)!;
        }

        /// <summary>
        /// Accepts either a JSON array of documents or a single document object and always returns
        /// a list. Blank input, or a JSON string, number or null, yields an empty list, while
        /// malformed JSON throws from JToken.Parse.
        /// </summary>
        private List<QueryDocumentResponse> DeserializeDocuments(string json)
        {
            var results = new List<QueryDocumentResponse>();

            if (string.IsNullOrWhiteSpace(json))
            {
                return results;
            }

            var token = JToken.Parse(json);
            if (token.Type == JTokenType.Array)
            {
                // Null array elements convert to null and are skipped.
                foreach (var item in (JArray)token)
                {
                    var doc = item.ToObject<QueryDocumentResponse>();
                    if (doc != null)
                    {
                        results.Add(doc);
                    }
                }
            }
            else if (token.Type == JTokenType.Object)
            {
                var doc = token.ToObject<QueryDocumentResponse>();
                if (doc != null)
                {
                    results.Add(doc);
                }
            }

            return results;
        }

        /// <summary>
        /// name is used only in the error message, and blank values count as missing.
        /// </summary>
        private string GetRequiredOption(string? value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Moj eRačun option '{0}' is required.", name));
            }

            return value!;
        }

        /// <summary>
        /// Whitespace-only settings count as missing, just like absent keys.
        /// </summary>
        private string GetRequiredSetting(string key)
        {
            var value = GetOptionalSetting(key);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Moj eRačun setting '{0}' is required.", key));
            }

            return value!;
        }

        /// <summary>
        /// Returns null when AdditionalSettings is null or lacks the key; a stored value is
        /// returned unchanged, even if it is blank.
        /// </summary>
        private string? GetOptionalSetting(string key)
        {
            return _options.AdditionalSettings != null && _options.AdditionalSettings.TryGetValue(key, out var val)
                ? val
                : null;
        }

        /// <summary>
        /// Parses under invariant culture, and text without an offset is taken as local time.
        /// Unparseable text yields null so that callers can apply their own fallback.
        /// </summary>
        private static DateTime? ParseDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// Converts a Moj eRačun StatusId to an InvoiceStatus: 20 gives Pending, 30 gives Accepted,
        /// 40 and 70 give Delivered, and 45 and 50 give Rejected. Anything else gives Unknown,
        /// including the 0 used for a missing StatusId.
        /// </summary>
        private static InvoiceStatus MapStatus(int statusId)
        {
            switch (statusId)
            {
                case 20:
                    return InvoiceStatus.Pending;
                case 30:
                    return InvoiceStatus.Accepted;
                case 40:
                case 70:
                    return InvoiceStatus.Delivered;
                case 45:
                case 50:
                    return InvoiceStatus.Rejected;
                default:
                    return InvoiceStatus.Unknown;
            }
        }
    }
}
