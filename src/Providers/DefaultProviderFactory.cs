/*
 * Maps a ProviderType value to a new provider built from the given options, creating a fresh
 * instance on every call; no checks on the options are made here.
 */
using ERacunConnector.Abstractions;
using System;

namespace ERacunConnector.Providers
{
	public sealed class DefaultProviderFactory : IERacunProviderFactory
	{
		public IERacunProvider Create(ProviderType providerType, ProviderOptions options)
		{
			switch (providerType)
			{
				case ProviderType.Fina:
					return new FinaProvider(options);
				case ProviderType.MojERacun:
					return new MojERacunProvider(options);
				case ProviderType.EPoslovanje:
					return new EPoslovanjeProvider(options);
				// Any value not listed, such as an integer cast to ProviderType outside the
				// handled cases, ends here.
				default:
					throw new ArgumentOutOfRangeException(nameof(providerType), providerType, "Unsupported provider type");
			}
		}
	}
}
