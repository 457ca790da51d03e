/*
 * Defines the operations every e-invoice backend offers: sending an invoice, listing or fetching
 * received invoices, reading a sent invoice's status, fetching an API key and pinging the service.
 * Each operation is asynchronous and cancellable, and ProviderType tells callers which backend an
 * instance talks to.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ERacunConnector.Abstractions
{
    public interface IERacunProvider
    {
        ProviderType ProviderType { get; }

        Task<Models.SendInvoiceResult> SendInvoiceAsync(Models.InvoicePayload invoice,
            CancellationToken cancellationToken = default);

        Task<IReadOnlyList<Models.ReceivedInvoice>> ReceiveInvoicesAsync(DateTime? since = null,
            CancellationToken cancellationToken = default);

        Task<IReadOnlyList<Models.ReceivedInvoice>> ReceiveInvoiceAsync(string electronicId,
            CancellationToken cancellationToken = default);

        Task<Models.InvoiceStatusResult> GetInvoiceStatusAsync(string providerInvoiceId,
            CancellationToken cancellationToken = default);

        Task<string> GetApiKeyAsync(CancellationToken cancellationToken = default);

        Task<string> PingAsync(CancellationToken cancellationToken = default);
    }
}
