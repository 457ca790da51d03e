/*
 * Provider-neutral invoice states; Unknown covers any status that cannot be mapped.
 */
namespace ERacunConnector.Models
{
    public enum InvoiceStatus
    {
        Pending,
        Accepted,
        Rejected,
        Delivered,
        Unknown
    }
}
