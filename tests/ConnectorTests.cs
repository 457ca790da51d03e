/*
 * Checks ERacunConnector.Create and the moj-eRačun key without network traffic. Each provider type
 * yields a connector that reports that type, bad input is refused when the connector is created,
 * and the moj-eRačun key is read back from the options. The base URLs point at loopback port 1,
 * which none of these calls contact.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace ERacunConnector.Tests
{
    public class ConnectorTests
    {
        [Theory]
        [InlineData(ProviderType.Fina)]
        [InlineData(ProviderType.MojERacun)]
        [InlineData(ProviderType.EPoslovanje)]
        public void CreateGivesConnectorOfThatType(ProviderType type)
        {
            var connector = ERacunConnector.Create(type, new ProviderOptions { BaseUrl = "http://127.0.0.1:1/x", ApiKey = "key" });

            Assert.Equal(type, connector.ProviderType);
        }

        [Fact]
        public void CreateRefusesUnknownTypeBlankBaseUrlAndEPoslovanjeWithoutKey()
        {
            // An enum value outside the defined members is refused with
            // ArgumentOutOfRangeException rather than ArgumentException.
            Assert.Throws<ArgumentOutOfRangeException>(() => ERacunConnector.Create((ProviderType)7, new ProviderOptions { BaseUrl = "http://127.0.0.1:1/" }));
            foreach (ProviderType type in Enum.GetValues(typeof(ProviderType)))
            {
                // A whitespace-only BaseUrl is refused for every defined provider type, even when
                // an ApiKey is supplied.
                Assert.Throws<ArgumentException>(() => ERacunConnector.Create(type, new ProviderOptions { BaseUrl = " ", ApiKey = "key" }));
            }

            // Only the ePoslovanje type requires ApiKey at creation. For moj-eRačun, a missing key
            // surfaces later, in GetApiKeyAsync, as the test below shows.
            Assert.Throws<ArgumentException>(() => ERacunConnector.Create(ProviderType.EPoslovanje, new ProviderOptions { BaseUrl = "http://127.0.0.1:1/" }));
        }

        [Fact]
        public async Task MojERacunApiKeyIsTheConfiguredKey()
        {
            var withKey = ERacunConnector.Create(ProviderType.MojERacun, new ProviderOptions { BaseUrl = "http://127.0.0.1:1/", ApiKey = "moj-key" });
            var withoutKey = ERacunConnector.Create(ProviderType.MojERacun, new ProviderOptions { BaseUrl = "http://127.0.0.1:1/" });

            Assert.Equal("moj-key", await withKey.GetApiKeyAsync());
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => withoutKey.GetApiKeyAsync());
            Assert.Contains("ApiKey", error.Message);
        }
    }
}
