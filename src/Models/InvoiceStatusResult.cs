/*
 * The result of a status lookup; MojERacunProvider fills ProviderStatusCode with the unified code
 * as text and takes StatusTimestamp from the provider's dates.
 */
using System;

namespace ERacunConnector.Models
{
    public sealed class InvoiceStatusResult
    {
        public string InvoiceNumber { get; set; } = string.Empty;

        public InvoiceStatus Status { get; set; }

        public string? ProviderStatusCode { get; set; }

        public string? ProviderMessage { get; set; }

        public DateTime? StatusTimestamp { get; set; }
    }
}
