/*
 * Talks to the ePoslovanje REST API over one HttpClient whose base address and Authorization
 * header are fixed in the constructor. Sending posts the invoice XML inside a JSON body. Receiving
 * lists incoming documents and then fetches each document's XML with a second request, and a
 * status lookup maps the returned numeric code to InvoiceStatus. Every response passes through
 * ReadResponseContentAsync, which throws on non-success codes, and then Deserialize, which turns
 * an empty body into null. SoftwareId, VatId and SendAsEmail come from AdditionalSettings and are
 * checked only when the operation that needs them runs.
 */
using ERacunConnector.Abstractions;
using ERacunConnector.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ERacunConnector.Providers
{
    public sealed class EPoslovanjeProvider : IERacunProvider
    {
        /// <summary>
        /// Keys looked up in ProviderOptions.AdditionalSettings; with the default Dictionary the
        /// lookup is case-sensitive, so "softwareid" would not match.
        /// </summary>
        private const string SoftwareIdSetting = "SoftwareId";
        private const string SendAsEmailSetting = "SendAsEmail";
        private const string VatIdSetting = "VatId";
        private readonly ProviderOptions _options;
        /// <summary>
        /// One client per provider instance, shared by every request; its base address and
        /// Authorization header are set once in the constructor and not changed afterwards.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Shared by request serialization and response parsing; camel-casing affects outgoing
        /// property names, while Json.NET matches incoming names case-insensitively.
        /// </summary>
        private readonly JsonSerializerSettings _serializerSettings;

        public EPoslovanjeProvider(ProviderOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));

            if (string.IsNullOrWhiteSpace(options.BaseUrl))
            {
                throw new ArgumentException("BaseUrl is required for ePoslovanje provider.", nameof(options));
            }

            // TrimEnd plus one appended slash guarantees a single trailing slash: with a base
            // ending in "/base", a relative path like "api/v2/ping" would replace the "base"
            // segment, while "/base/" keeps it. A relative or malformed BaseUrl throws
            // UriFormatException here.
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(options.BaseUrl.TrimEnd('/') + "/", UriKind.Absolute)
            };

            if (string.IsNullOrWhiteSpace(options.ApiKey))
            {
                throw new ArgumentException("ApiKey is required for ePoslovanje provider.", nameof(options));
            }

            // The key is sent as the whole Authorization header value, with no scheme prefix.
            _httpClient.DefaultRequestHeaders.Add("Authorization", options.ApiKey);

            _serializerSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
        }

        public ProviderType ProviderType => ProviderType.EPoslovanje;

        /// <summary>
        /// Validation runs before any await, so a null invoice or empty XML throws directly from
        /// this call instead of through the returned task.
        /// </summary>
        public Task<SendInvoiceResult> SendInvoiceAsync(InvoicePayload invoice, CancellationToken cancellationToken = default)
        {
            if (invoice == null)
            {
                throw new ArgumentNullException(nameof(invoice));
            }

            if (string.IsNullOrWhiteSpace(invoice.PayloadXml))
            {
                throw new ArgumentException("Invoice payload XML is required for ePoslovanje.", nameof(invoice));
            }

            return SendInvoiceInternalAsync(invoice.PayloadXml, cancellationToken);
        }

        public Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoicesAsync(DateTime? since = null, CancellationToken cancellationToken = default)
        {
            return ReceiveInvoicesInternalAsync(since, cancellationToken);
        }

        public Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoiceAsync(string electronicId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(electronicId))
            {
                throw new ArgumentException("ElectronicId is required.", nameof(electronicId));
            }

            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 42 "
            // becomes 42; text like "abc" or a number beyond int range is rejected here.
            if (!int.TryParse(electronicId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var documentId))
            {
                throw new ArgumentException("ElectronicId must be a numeric document id value.", nameof(electronicId));
            }

            return ReceiveInvoiceInternalAsync(documentId, cancellationToken);
        }

        public Task<InvoiceStatusResult> GetInvoiceStatusAsync(string providerInvoiceId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(providerInvoiceId))
            {
                throw new ArgumentException("Provider invoice id is required.", nameof(providerInvoiceId));
            }

            // Only emptiness is checked synchronously; the numeric check runs inside the async
            // method, so a non-numeric id surfaces as a faulted task.
            return GetInvoiceStatusInternalAsync(providerInvoiceId, cancellationToken);
        }

        /// <summary>
        /// Exchanges Username, Password and the VatId and SoftwareId settings for an API key. All
        /// four are checked while building the request, so a missing one throws
        /// InvalidOperationException before any network traffic. The call goes through the same
        /// client, which already carries the configured ApiKey header.
        /// </summary>
        public async Task<string> GetApiKeyAsync(CancellationToken cancellationToken = default)
        {
            var request = new AccountApiKeyRequest
            {
                Username = GetRequiredOption(_options.Username, nameof(ProviderOptions.Username)),
                Password = GetRequiredOption(_options.Password, nameof(ProviderOptions.Password)),
                VatId = GetRequiredSetting(VatIdSetting),
                SoftwareId = GetRequiredSetting(SoftwareIdSetting)
            };

            var content = await PostJsonAsync("api/v2/account/apikey", request, cancellationToken).ConfigureAwait(false);
            var response = Deserialize<AccountApiKeyResponse>(content);

            if (response == null || string.IsNullOrWhiteSpace(response.ApiKey))
            {
                throw new InvalidOperationException("ePoslovanje API key response did not contain apiKey.");
            }

            return response.ApiKey;
        }

        /// <summary>
        /// Returns the response's status field when present, otherwise the raw body, which may be
        /// empty; a non-success HTTP code throws from ReadResponseContentAsync.
        /// </summary>
        public async Task<string> PingAsync(CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync("api/v2/ping", cancellationToken).ConfigureAwait(false);
            var content = await ReadResponseContentAsync(response).ConfigureAwait(false);
            var pingResponse = Deserialize<PingResponse>(content);
            return pingResponse == null || string.IsNullOrWhiteSpace(pingResponse.Status) ? content : pingResponse.Status;
        }

        /// <summary>
        /// SoftwareId is required and read at send time; SendAsEmail is optional and is sent as
        /// null when missing or not parseable as a boolean.
        /// </summary>
        private async Task<SendInvoiceResult> SendInvoiceInternalAsync(string payloadXml, CancellationToken cancellationToken)
        {
            var request = new DocumentSendRequest
            {
                Document = payloadXml,
                SoftwareId = GetRequiredSetting(SoftwareIdSetting),
                SendAsEmail = GetOptionalBooleanSetting(SendAsEmailSetting)
            };

            var content = await PostJsonAsync("api/v2/document/send", request, cancellationToken).ConfigureAwait(false);
            var response = Deserialize<DocumentSendResponse>(content);

            // Json.NET leaves a missing id at the int default 0, so 0 is treated as no id
            // returned.
            if (response == null || response.Id == 0)
            {
                throw new InvalidOperationException("ePoslovanje send response did not contain document id.");
            }

            // A successful send is always reported as Pending; the later status comes from
            // GetInvoiceStatusAsync called with the returned id.
            return new SendInvoiceResult
            {
                ElectronicId = response.Id.ToString(CultureInfo.InvariantCulture),
                UnifiedStatusCode = InvoiceStatusMapper.ToUnifiedStatusCode(InvoiceStatus.Pending)
            };
        }

        private async Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoicesInternalAsync(DateTime? since, CancellationToken cancellationToken)
        {
            var path = "api/v2/document/incoming";
            if (since.HasValue)
            {
                // The "o" format gives an ISO 8601 round-trip string whose suffix follows the
                // DateTime Kind: "Z" for UTC, an offset for Local, none for Unspecified. Escaping
                // turns ':' and '+' into percent codes for the query string.
                var sinceValue = Uri.EscapeDataString(since.Value.ToString("o", CultureInfo.InvariantCulture));
                path = string.Format(CultureInfo.InvariantCulture, "{0}?insertedFrom={1}", path, sinceValue);
            }

            var response = await _httpClient.GetAsync(path, cancellationToken).ConfigureAwait(false);
            var content = await ReadResponseContentAsync(response).ConfigureAwait(false);
            // An empty body yields null from Deserialize and is treated as no documents.
            var documents = Deserialize<List<DocumentStatusResponse>>(content) ?? new List<DocumentStatusResponse>();
            var results = new List<ReceivedInvoice>();

            // Each listed document costs one extra GET, made one after another; if any fetched
            // document lacks XML, the whole call throws and the documents gathered so far are not
            // returned.
            foreach (var document in documents)
            {
                // Null entries and entries without an id are skipped silently.
                if (document == null || document.Id == 0)
                {
                    continue;
                }

                var getResponse = await _httpClient.GetAsync(
                    string.Format(CultureInfo.InvariantCulture, "api/v2/document/get/{0}", document.Id),
                    cancellationToken).ConfigureAwait(false);
                var getContent = await ReadResponseContentAsync(getResponse).ConfigureAwait(false);
                var getResponseResult = Deserialize<DocumentGetResponse>(getContent);

                if (getResponseResult == null || string.IsNullOrWhiteSpace(getResponseResult.Document))
                {
                    throw new InvalidOperationException("ePoslovanje document response did not include XML payload.");
                }

                // Missing text fields become empty strings; if InsertedOn is absent or
                // unparseable, the current UTC time is used, so ReceivedAt may reflect fetch time
                // rather than arrival.
                results.Add(new ReceivedInvoice
                {
                    ElectronicId = document.Id.ToString(CultureInfo.InvariantCulture),
                    InvoiceNumber = document.DocumentId ?? string.Empty,
                    ReceivedAt = ParseDate(document.InsertedOn) ?? DateTime.UtcNow,
                    SenderName = document.SupplierPartyName ?? string.Empty,
                    PayloadXml = getResponseResult.Document
                });
            }

            return results;
        }

        /// <summary>
        /// Returns zero or one invoice. An empty status body gives an empty list; otherwise the
        /// status response supplies the metadata and a second request supplies the XML, so each id
        /// costs two requests.
        /// </summary>
        private async Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoiceInternalAsync(int documentId, CancellationToken cancellationToken)
        {
            var statusResponse = await _httpClient.GetAsync(
                string.Format(CultureInfo.InvariantCulture, "api/v2/document/status/{0}", documentId),
                cancellationToken).ConfigureAwait(false);
            var statusContent = await ReadResponseContentAsync(statusResponse).ConfigureAwait(false);
            var document = Deserialize<DocumentStatusResponse>(statusContent);
            if (document == null)
            {
                return new List<ReceivedInvoice>();
            }

            var getResponse = await _httpClient.GetAsync(
                string.Format(CultureInfo.InvariantCulture, "api/v2/document/get/{0}", documentId),
                cancellationToken).ConfigureAwait(false);
            var getContent = await ReadResponseContentAsync(getResponse).ConfigureAwait(false);
            var getResponseResult = Deserialize<DocumentGetResponse>(getContent);
            if (getResponseResult == null || string.IsNullOrWhiteSpace(getResponseResult.Document))
            {
                throw new InvalidOperationException("ePoslovanje document response did not include XML payload.");
            }

            return new List<ReceivedInvoice>
            {
                new ReceivedInvoice
                {
                    // The id comes from the caller's parsed value rather than from the status
                    // response.
                    ElectronicId = documentId.ToString(CultureInfo.InvariantCulture),
                    InvoiceNumber = document.DocumentId ?? string.Empty,
                    ReceivedAt = ParseDate(document.InsertedOn) ?? DateTime.UtcNow,
                    SenderName = document.SupplierPartyName ?? string.Empty,
                    PayloadXml = getResponseResult.Document
                }
            };
        }

        /// <summary>
        /// An empty status body yields an Unknown result with a fixed message instead of an
        /// exception; HTTP errors still throw.
        /// </summary>
        private async Task<InvoiceStatusResult> GetInvoiceStatusInternalAsync(string providerInvoiceId, CancellationToken cancellationToken)
        {
            if (!int.TryParse(providerInvoiceId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var documentId))
            {
                throw new ArgumentException("Provider invoice id must be a numeric document id value.", nameof(providerInvoiceId));
            }

            var response = await _httpClient.GetAsync(
                string.Format(CultureInfo.InvariantCulture, "api/v2/document/status/{0}", documentId),
                cancellationToken).ConfigureAwait(false);
            var content = await ReadResponseContentAsync(response).ConfigureAwait(false);
            var document = Deserialize<DocumentStatusResponse>(content);

            if (document == null)
            {
                return new InvoiceStatusResult
                {
                    InvoiceNumber = string.Empty,
                    Status = InvoiceStatus.Unknown,
                    ProviderStatusCode = null,
                    ProviderMessage = "No status returned from ePoslovanje.",
                    StatusTimestamp = null
                };
            }

            // ProviderStatusCode below holds the unified code for this mapped status, formatted
            // with the invariant culture, or null when the mapper returns none.
            var mappedStatus = MapStatus(document.Status);
            // ProviderMessage comes from the first StatusHistory entry, or is null when the
            // history is empty or absent. The timestamp prefers ModifiedOn, falls back to
            // InsertedOn, and is null when neither parses.
            return new InvoiceStatusResult
            {
                InvoiceNumber = document.DocumentId ?? string.Empty,
                Status = mappedStatus,
                ProviderStatusCode = InvoiceStatusMapper.ToUnifiedStatusCode(mappedStatus)?.ToString(CultureInfo.InvariantCulture),
                ProviderMessage = document.StatusHistory != null && document.StatusHistory.Count > 0
                    ? document.StatusHistory[0].StatusText
                    : null,
                StatusTimestamp = ParseDate(document.ModifiedOn) ?? ParseDate(document.InsertedOn)
            };
        }

        /// <summary>
        /// The request content and the response are both disposed, but the body is read into a
        /// string first, so callers receive plain text.
        /// </summary>
        private async Task<string> PostJsonAsync(string path, object payload, CancellationToken cancellationToken)
        {
            var json = JsonConvert.SerializeObject(payload, _serializerSettings);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await _httpClient.PostAsync(path, content, cancellationToken).ConfigureAwait(false))
            {
                return await ReadResponseContentAsync(response).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The body is read before the status check so a failure message can include it, for
        /// example "ePoslovanje request failed (401). Response: ..." for a rejected key. Any
        /// non-2xx code throws InvalidOperationException.
        /// </summary>
        private async Task<string> ReadResponseContentAsync(HttpResponseMessage response)
        {
            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    "ePoslovanje request failed ({0}). Response: {1}",
                    (int)response.StatusCode,
                    content));
            }

            return content;
        }

        /// <summary>
        /// Empty or whitespace-only input returns default(T), which is null for the reference types
        /// used here and is treated by callers as nothing returned; malformed JSON lets Json.NET's
        /// exception propagate.
        /// </summary>
        private T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }

            return JsonConvert.DeserializeObject<T>(json, _serializerSettings);
        }

        /// <summary>
        /// A missing key, a null dictionary and a blank value all throw the same
        /// InvalidOperationException naming the key.
        /// </summary>
        private string GetRequiredSetting(string key)
        {
            var value = GetOptionalSetting(key);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "ePoslovanje setting '{0}' is required.", key));
            }

            return value;
        }

        /// <summary>
        /// Checks a ProviderOptions property rather than a dictionary entry; the message names the
        /// option.
        /// </summary>
        private static string GetRequiredOption(string value, string optionName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "ePoslovanje option '{0}' is required.", optionName));
            }

            return value;
        }

        private string GetOptionalSetting(string key)
        {
            if (_options.AdditionalSettings == null)
            {
                return null;
            }

            return _options.AdditionalSettings.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case, with surrounding whitespace;
        /// anything else, like "yes" or "1", counts as unset and returns null.
        /// </summary>
        private bool? GetOptionalBooleanSetting(string key)
        {
            var value = GetOptionalSetting(key);
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return bool.TryParse(value, out var parsed) ? parsed : (bool?)null;
        }

        /// <summary>
        /// Parses with the invariant culture; a string without zone information is taken as local
        /// time, while one carrying an offset or "Z" is converted to local time.
        /// </summary>
        private static DateTime? ParseDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var result)
                ? result
                : (DateTime?)null;
        }

        /// <summary>
        /// Mapping: 1 to 3 give Pending, 4 gives Delivered, 5, 7 and 8 give Accepted, 6 gives
        /// Rejected; any other value, including 0 when the field is absent, gives Unknown.
        /// </summary>
        private static InvoiceStatus MapStatus(int status)
        {
            switch (status)
            {
                case 1:
                case 2:
                case 3:
                    return InvoiceStatus.Pending;
                case 4:
                    return InvoiceStatus.Delivered;
                case 5:
                case 7:
                case 8:
                    return InvoiceStatus.Accepted;
                case 6:
                    return InvoiceStatus.Rejected;
                default:
                    return InvoiceStatus.Unknown;
            }
        }

        /// <summary>
        /// These private types mirror the JSON bodies; property names are camel-cased when sent and
        /// matched case-insensitively when read.
        /// </summary>
        private sealed class PingResponse
        {
            public string Status { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Serialized with null values included, so an unset SendAsEmail is sent as an explicit
        /// null.
        /// </summary>
        private sealed class DocumentSendRequest
        {
            public string Document { get; set; }
            public string SoftwareId { get; set; }
            public bool? SendAsEmail { get; set; }
        }

        private sealed class DocumentSendResponse
        {
            public int Id { get; set; }
            public string InsertedOn { get; set; }
            public string Message { get; set; }
        }

        private sealed class AccountApiKeyRequest
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public string VatId { get; set; }
            public string SoftwareId { get; set; }
        }

        private sealed class AccountApiKeyResponse
        {
            public string ApiKey { get; set; }
        }

        private sealed class DocumentGetResponse
        {
            public string Document { get; set; }
        }

        /// <summary>
        /// Used both for entries of the incoming list and for a single status response; this class
        /// reads Id, DocumentId, InsertedOn, ModifiedOn, SupplierPartyName, Status and
        /// StatusHistory. Dates stay strings and go through ParseDate.
        /// </summary>
        private sealed class DocumentStatusResponse
        {
            public int Id { get; set; }
            public string InsertedOn { get; set; }
            public string ModifiedOn { get; set; }
            public string DocumentId { get; set; }
            public string DocumentType { get; set; }
            public string IssuedOn { get; set; }
            public decimal? Amount { get; set; }
            public string Currency { get; set; }
            public string SupplierPartyName { get; set; }
            public string SupplierPartyVATId { get; set; }
            public string SupplierPartyBusinessUnit { get; set; }
            public string SupplierPartyGLN { get; set; }
            public string CustomerPartyName { get; set; }
            public string CustomerPartyVATId { get; set; }
            public string CustomerPartyBusinessUnit { get; set; }
            public string CustomerPartyGLN { get; set; }
            public int Status { get; set; }
            public List<DocumentStatusHistory> StatusHistory { get; set; }
        }

        /// <summary>
        /// GetInvoiceStatusInternalAsync reads StatusText from the first entry only.
        /// </summary>
        private sealed class DocumentStatusHistory
        {
            public int Status { get; set; }
            public string StatusText { get; set; }
            public string CreatedOn { get; set; }
            public decimal? PartialPaymentAmount { get; set; }
            public string Note { get; set; }
        }
    }
}
