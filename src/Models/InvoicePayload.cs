/*
 * An outgoing invoice: its number and the XML document to send.
 */
namespace ERacunConnector.Models
{
    public sealed class InvoicePayload
    {
        public string InvoiceNumber { get; set; } = string.Empty;

        public string? PayloadXml { get; set; }
    }
}
