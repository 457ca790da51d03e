/*
 * Builds an IERacunProvider for a given ProviderType from its ProviderOptions.
 */
using ERacunConnector.Models;

namespace ERacunConnector.Abstractions
{
    public interface IERacunProviderFactory
    {
        IERacunProvider Create(ProviderType providerType, ProviderOptions options);
    }
}
