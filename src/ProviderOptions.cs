/*
 * Holds the connection and credential settings handed to a provider when it is built; each
 * provider reads and checks the subset it needs.
 */
using System.Collections.Generic;

namespace ERacunConnector
{
    public sealed class ProviderOptions
    {
        public string BaseUrl { get; set; }

        public string ApiKey { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string CertificatePath { get; set; }

        public string CertificatePassword { get; set; }

        /// <summary>
        /// Starts empty; the ePoslovanje provider reads SoftwareId, SendAsEmail and VatId here and
        /// treats a null dictionary as having no entries.
        /// </summary>
        public IDictionary<string, string> AdditionalSettings { get; set; }
            = new Dictionary<string, string>();
    }
}
