/*
 * The outcome of a send: the provider-assigned id as text and the unified status code, which is
 * null when unmapped.
 */
namespace ERacunConnector.Models
{
    public sealed class SendInvoiceResult
    {
        public string? ElectronicId { get; set; }

        public int? UnifiedStatusCode { get; set; }
    }
}
