/*
 * Holds the unified numeric status codes and converts an InvoiceStatus into one of them.
 */
namespace ERacunConnector.Models
{
    public static class InvoiceStatusMapper
    {
        public const int InPreparation = 10;
        public const int Sent = 30;
        public const int Delivered = 40;
        public const int Printed = 45;
        public const int Failed = 50;
        public const int Canceled = 60;

        /// <summary>
        /// Pending gives 30, Delivered gives 40, Accepted gives 45 and Rejected gives 50, while
        /// Unknown gives null.
        /// </summary>
        public static int? ToUnifiedStatusCode(InvoiceStatus status)
        {
            return status switch
            {
                InvoiceStatus.Pending => Sent,
                InvoiceStatus.Delivered => Delivered,
                InvoiceStatus.Accepted => Printed,
                InvoiceStatus.Rejected => Failed,
                _ => null
            };
        }
    }
}
