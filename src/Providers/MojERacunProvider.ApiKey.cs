using System.Threading;
using System.Threading.Tasks;

namespace ERacunConnector.Providers
{
    public sealed partial class MojERacunProvider
    {
        /// <summary>
        /// Moj eRačun issues no key through the calls this provider makes; the configured ApiKey,
        /// sent as the X-API-KEY header, is returned, and a missing one fails like other options.
        /// </summary>
        public Task<string> GetApiKeyAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(GetRequiredOption(_options.ApiKey, "ApiKey"));
        }
    }
}
