// Stand-in server for the three e-invoice services that ERacunConnector's providers call: FINA's
// SOAP service (under /fina), moj-eRačun's JSON API (under /mojeracun) and ePoslovanje's JSON API
// (under /eposlovanje). It is not any of those services: it keeps each service's invoices in memory,
// checks no credentials, and delivers every sent invoice to the same service's inbox (a loopback
// exchange), so that what was sent can be listed, received by id and tracked.
// Start: dotnet run --project stubs/ProviderStubServer -- --urls http://127.0.0.1:5080
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

var app = WebApplication.CreateBuilder(args).Build();
var pascalCase = new JsonSerializerOptions();

// moj-eRačun: PascalCase JSON, credentials in every body, integer ElectronicId.
var moj = new Store();
object MojDocument(Document d) => new
{
    ElectronicId = d.Id,
    DocumentNr = d.Number,
    StatusId = d.Delivered == null ? 20 : 40,
    StatusName = d.Delivered == null ? "Sent" : "Delivered",
    SenderBusinessName = d.Sender,
    Updated = (d.Delivered ?? d.Sent).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
    Delivered = d.Delivered?.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)
};

app.MapGet("/mojeracun/apis/v2/Ping", () => Results.Json(new { Status = "ok", Message = "moj-eRačun stand-in" }, pascalCase));
app.MapPost("/mojeracun/apis/v2/send", async (HttpRequest request) =>
{
    var body = await ReadJsonAsync(request);
    var document = moj.Send((string?)body["File"], null, (string?)body["CompanyId"], out var error);
    return document == null
        ? Results.Json(new { File = new { Value = "Invoice refused.", Messages = new[] { error } } }, pascalCase)
        : Results.Json(MojDocument(document), pascalCase);
});
app.MapPost("/mojeracun/apis/v2/queryOutbox", async (HttpRequest request) =>
{
    var id = (int?)(await ReadJsonAsync(request))["ElectronicId"];
    return Results.Json(moj.Query(d => id == null || d.Id == id).Select(MojDocument), pascalCase);
});
app.MapPost("/mojeracun/apis/v2/queryInbox", async (HttpRequest request) =>
{
    var from = ParseDate((string?)(await ReadJsonAsync(request))["From"]);
    return Results.Json(moj.Query(d => from == null || d.Sent >= from).Select(MojDocument), pascalCase);
});
app.MapPost("/mojeracun/apis/v2/receive", async (HttpRequest request) =>
{
    var id = (int?)(await ReadJsonAsync(request))["ElectronicId"];
    var document = moj.Receive(moj.Query(d => d.Id == id).FirstOrDefault());
    return document == null
        ? Results.NotFound(new { Message = "No document " + id + " in the inbox." })
        : Results.Content(document.Xml, "application/xml");
});

// ePoslovanje: camel-case JSON, key in the Authorization header, integer document id.
var ePoslovanje = new Store();
object EPoslovanjeDocument(Document d) => new
{
    id = d.Id,
    insertedOn = d.Sent.ToString("o", CultureInfo.InvariantCulture),
    modifiedOn = (d.Delivered ?? d.Sent).ToString("o", CultureInfo.InvariantCulture),
    documentId = d.Number,
    supplierPartyName = d.Sender,
    status = d.Delivered == null ? 1 : 4,
    statusHistory = d.Delivered == null
        ? new[] { EPoslovanjeStatus(1, "Sent", d.Sent) }
        : new[] { EPoslovanjeStatus(4, "Delivered", d.Delivered.Value), EPoslovanjeStatus(1, "Sent", d.Sent) }
};

app.MapGet("/eposlovanje/api/v2/ping", () => Results.Json(new { status = "ok", message = "ePoslovanje stand-in" }));
app.MapPost("/eposlovanje/api/v2/account/apikey", () => Results.Json(new { apiKey = Guid.NewGuid().ToString("N") }));
app.MapPost("/eposlovanje/api/v2/document/send", async (HttpRequest request) =>
{
    var document = ePoslovanje.Send((string?)(await ReadJsonAsync(request))["document"], null, null, out var error);
    return document == null
        ? Results.BadRequest(new { message = error })
        : Results.Json(new { id = document.Id, insertedOn = document.Sent.ToString("o", CultureInfo.InvariantCulture), message = "Sent" });
});
app.MapGet("/eposlovanje/api/v2/document/incoming", (string? insertedFrom) =>
{
    var from = ParseDate(insertedFrom);
    return Results.Json(ePoslovanje.Query(d => from == null || d.Sent >= from).Select(EPoslovanjeDocument));
});
app.MapGet("/eposlovanje/api/v2/document/get/{id:int}", (int id) =>
{
    var document = ePoslovanje.Receive(ePoslovanje.Query(d => d.Id == id).FirstOrDefault());
    return document == null ? Results.Ok() : Results.Json(new { document = document.Xml });
});
app.MapGet("/eposlovanje/api/v2/document/status/{id:int}", (int id) =>
{
    var document = ePoslovanje.Query(d => d.Id == id).FirstOrDefault();
    return document == null ? Results.Ok() : Results.Json(EPoslovanjeDocument(document));
});

// FINA: SOAP 1.1 posted to the base path; each request element "XMsg" is answered by "XAckMsg" in
// its own namespace, carrying a MessageAck.
var fina = new Store();
XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
XNamespace header = "http://fina.hr/eracun/b2b/invoicewebservicecomponents/v0.1";

app.MapPost("/fina", async (HttpRequest request) =>
{
    XElement? message = null;
    try
    {
        message = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync()).Root?.Element(soap + "Body")?.Elements().FirstOrDefault();
    }
    catch (XmlException)
    {
    }

    var answer = message == null ? null : FinaAnswer(message);
    return answer == null
        ? Results.Content(SoapEnvelope(new XElement(soap + "Fault",
            new XElement("faultcode", "soapenv:Client"),
            new XElement("faultstring", "Unknown message " + message?.Name))), "text/xml", Encoding.UTF8, 500)
        : Results.Content(SoapEnvelope(answer), "text/xml", Encoding.UTF8);
});

XElement? FinaAnswer(XElement message)
{
    var ns = message.Name.Namespace;
    var data = message.Element(ns + "Data");
    XElement Ack(params object?[] content) => new(
        ns + (message.Name.LocalName[..^"Msg".Length] + "AckMsg"),
        new XElement(header + "MessageAck",
            new XElement(header + "MessageID", Guid.NewGuid().ToString("N")),
            new XElement(header + "AckStatus", "ACCEPTED")),
        content);
    XElement Status(string code, string text, DateTime at) => new(header + "DocumentStatus",
        new XElement(header + "StatusCode", code),
        new XElement(header + "StatusText", text),
        new XElement(header + "StatusTimestamp", at.ToString("o", CultureInfo.InvariantCulture)));

    switch (message.Name.LocalName)
    {
        case "EchoMsg":
            return Ack(new XElement(ns + "EchoData", new XElement(ns + "Echo", data?.Element(ns + "EchoData")?.Element(ns + "Echo")?.Value)));
        case "SendB2BOutgoingInvoiceMsg":
        case "SendB2BOutgoingInvoiceReportingMsg":
        {
            var envelope = data?.Element(ns + "B2BOutgoingInvoiceEnvelope");
            var supplierInvoiceId = envelope?.Element(ns + "SupplierInvoiceID")?.Value ?? "";
            string? xml;
            try
            {
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(envelope?.Element(ns + "InvoiceEnvelope")?.Value ?? ""));
            }
            catch (FormatException)
            {
                xml = null;
            }

            var supplierId = message.Element(header + "HeaderSupplier")?.Element(header + "SupplierID")?.Value;
            var document = fina.Send(xml, supplierInvoiceId, supplierId, out var error);
            return Ack(new XElement(ns + "B2BOutgoingInvoiceEnvelope", new XElement(ns + "B2BOutgoingInvoiceProcessing",
                document == null
                    ? new XElement(ns + "IncorrectB2BOutgoingInvoice", new XElement(ns + "ErrorCode", "XML_NOT_WELL_FORMED"), new XElement(ns + "ErrorMessage", error))
                    : new XElement(ns + "CorrectB2BOutgoingInvoice", new XElement(ns + "SupplierInvoiceID", supplierInvoiceId), new XElement(ns + "InvoiceID", document.Id)))));
        }
        case "GetB2BOutgoingInvoiceStatusMsg":
        {
            var query = data?.Element(ns + "B2BOutgoingInvoiceStatus");
            var supplierInvoiceId = query?.Element(ns + "SupplierInvoiceID")?.Value;
            var year = query?.Element(ns + "InvoiceYear")?.Value;
            var document = fina.Query(d => d.Reference == supplierInvoiceId && d.Sent.Year.ToString(CultureInfo.InvariantCulture) == year).LastOrDefault();
            return document == null
                ? Ack()
                : Ack(new XElement(ns + "B2BOutgoingInvoiceStatus",
                    new XElement(ns + "SupplierInvoiceID", supplierInvoiceId),
                    new XElement(ns + "InvoiceYear", year),
                    Status("RECEIVED", "Invoice received", document.Sent),
                    document.Delivered == null ? null : Status("RECEIVING_CONFIRMED", "Receipt confirmed", document.Delivered.Value)));
        }
        case "GetB2BIncomingInvoiceMsg":
        {
            var query = data?.Element(ns + "B2BIncomingInvoiceRequest");
            var documentId = query?.Element(ns + "DocumentID")?.Value;
            var from = ParseDate(query?.Element(ns + "From")?.Value);
            var documents = fina.Query(d => (documentId == null || d.Id.ToString(CultureInfo.InvariantCulture) == documentId) && (from == null || d.Sent >= from));
            return Ack(documents.Select(d => fina.Receive(d)!).Select(d => new XElement(ns + "B2BIncomingInvoiceEnvelope",
                new XElement(ns + "InvoiceID", d.Id),
                new XElement(ns + "SupplierInvoiceID", d.Number),
                new XElement(ns + "SupplierName", d.Sender),
                new XElement(ns + "InvoiceTimestamp", d.Sent.ToString("o", CultureInfo.InvariantCulture)),
                new XElement(ns + "InvoiceEnvelope", Convert.ToBase64String(Encoding.UTF8.GetBytes(d.Xml))))).ToList());
        }
        default:
            return null;
    }
}

string SoapEnvelope(XElement body) =>
    new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", soap), new XElement(soap + "Body", body)).ToString(SaveOptions.DisableFormatting);

app.Run();

static object EPoslovanjeStatus(int status, string text, DateTime at) =>
    new { status, statusText = text, createdOn = at.ToString("o", CultureInfo.InvariantCulture) };

static async Task<JsonNode> ReadJsonAsync(HttpRequest request) =>
    JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) ?? new JsonObject();

static DateTime? ParseDate(string? value) =>
    DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed) ? parsed : null;

sealed class Document
{
    public int Id { get; init; }
    public string Xml { get; init; } = "";
    public string Number { get; init; } = "";
    public string Sender { get; init; } = "";
    public string? Reference { get; init; }
    public DateTime Sent { get; init; }
    public DateTime? Delivered { get; set; }
}

/// <summary>One service's invoices: each one sent is also that service's incoming invoice.</summary>
sealed class Store
{
    private readonly List<Document> _documents = new();

    /// <summary>
    /// Stores a well-formed invoice with a new id, its number and sender read from the UBL XML
    /// (falling back to what the request gave); returns null with the reason for any other payload.
    /// </summary>
    public Document? Send(string? xml, string? number, string? sender, out string error)
    {
        XElement root;
        try
        {
            root = XDocument.Parse(xml ?? "").Root!;
        }
        catch (XmlException ex)
        {
            error = "Invoice XML is not well-formed: " + ex.Message;
            return null;
        }

        var supplier = root.Elements().FirstOrDefault(e => e.Name.LocalName == "AccountingSupplierParty");
        lock (_documents)
        {
            var document = new Document
            {
                Id = _documents.Count + 1,
                Xml = xml!,
                Number = root.Elements().FirstOrDefault(e => e.Name.LocalName == "ID")?.Value ?? number ?? "",
                Sender = supplier?.Descendants().FirstOrDefault(e => e.Name.LocalName is "Name" or "RegistrationName")?.Value ?? sender ?? "",
                Reference = number,
                Sent = DateTime.Now
            };
            _documents.Add(document);
            error = "";
            return document;
        }
    }

    public List<Document> Query(Func<Document, bool> filter)
    {
        lock (_documents)
        {
            return _documents.Where(filter).ToList();
        }
    }

    /// <summary>Marks a document delivered the first time it is received.</summary>
    public Document? Receive(Document? document)
    {
        lock (_documents)
        {
            if (document != null)
            {
                document.Delivered ??= DateTime.Now;
            }

            return document;
        }
    }
}
