/*
 * Wraps one IERacunProvider chosen at construction and forwards each operation to it unchanged:
 * sending, receiving by date or by id, status lookup, API key retrieval and ping. Callers work
 * with this single type whatever the provider is. The provider reference is the only state and
 * stays fixed for the instance's lifetime.
 */
using ERacunConnector.Abstractions;
using ERacunConnector.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ERacunConnector
{
    public sealed class ERacunConnector
    {
        private readonly IERacunProvider _provider;

        public ERacunConnector(IERacunProvider provider)
        {
            // A null provider fails here rather than on the first forwarded call.
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        }

        public ProviderType ProviderType => _provider.ProviderType;

        public static ERacunConnector Create(ProviderType providerType, ProviderOptions options)
        {
            // The global:: prefix is needed because this class has the same name as its namespace,
            // so an unqualified ERacunConnector.Providers would be looked up inside the class.
            var factory = new global::ERacunConnector.Providers.DefaultProviderFactory();
            // An unsupported providerType makes the factory throw ArgumentOutOfRangeException
            // before any connector is built.
            return new ERacunConnector(factory.Create(providerType, options));
        }

        public Task<SendInvoiceResult> SendInvoiceAsync(InvoicePayload invoice, CancellationToken cancellationToken = default)
        {
            return _provider.SendInvoiceAsync(invoice, cancellationToken);
        }

        public Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoicesAsync(DateTime? since = null, CancellationToken cancellationToken = default)
        {
            return _provider.ReceiveInvoicesAsync(since, cancellationToken);
        }

        /// <summary>
        /// Despite the singular name, the result is a list; the ePoslovanje provider returns zero
        /// or one entry.
        /// </summary>
        public Task<IReadOnlyList<ReceivedInvoice>> ReceiveInvoiceAsync(string electronicId, CancellationToken cancellationToken = default)
        {
            return _provider.ReceiveInvoiceAsync(electronicId, cancellationToken);
        }

        public Task<InvoiceStatusResult> GetInvoiceStatusAsync(string providerInvoiceId, CancellationToken cancellationToken = default)
        {
            return _provider.GetInvoiceStatusAsync(providerInvoiceId, cancellationToken);
        }

        /// <summary>
        /// Exchanges configured credentials for a key through the provider; nothing is cached here,
        /// so each call goes to the provider again.
        /// </summary>
        public Task<string> GetApiKeyAsync(CancellationToken cancellationToken = default)
        {
            return _provider.GetApiKeyAsync(cancellationToken);
        }

        public Task<string> PingAsync(CancellationToken cancellationToken = default)
        {
            return _provider.PingAsync(cancellationToken);
        }
    }
}
