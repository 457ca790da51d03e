/*
 * One invoice fetched from a provider inbox, with its provider id, number, receive time, sender,
 * raw payload and an optional binary attachment.
 */
using System;

namespace ERacunConnector.Models
{
    public sealed class ReceivedInvoice
    {
        public string ElectronicId { get; set; } = string.Empty;

        public string InvoiceNumber { get; set; } = string.Empty;

        public DateTime ReceivedAt { get; set; }

        public string SenderName { get; set; } = string.Empty;

        public string? PayloadXml { get; set; }

        public byte[]? Attachment { get; set; }
    }
}
