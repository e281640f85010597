using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// A SAML service provider registered with the identity provider.
    /// </summary>
    public class ServiceProvider
    {
        public string EntityId { get; set; }

        /// <summary>
        /// Whether the identity provider may send this service provider unsolicited responses.
        /// </summary>
        public bool AllowIdpInitiatedSso { get; set; }

        public ICollection<Service> AssertionConsumerServices { get; set; } = new List<Service>();

        public ICollection<Service> SingleLogoutServices { get; set; } = new List<Service>();

        public ICollection<Service> ArtifactResolutionServices { get; set; } = new List<Service>();

        /// <summary>
        /// Claim type to SAML attribute name mapping; when empty the identity provider's default
        /// mapping is used.
        /// </summary>
        public IDictionary<string, string> ClaimsMapping { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// NameID format issued to this service provider; when blank the identity provider's
        /// default format is used.
        /// </summary>
        public string NameIdentifierFormat { get; set; }

        /// <summary>
        /// Whether messages from this service provider must name their Destination.
        /// </summary>
        public bool RequireSamlMessageDestination { get; set; }

        /// <summary>
        /// The service provider's certificates that verify its signatures.
        /// </summary>
        public ICollection<X509Certificate2> SigningCertificates { get; set; } = new List<X509Certificate2>();

        /// <summary>
        /// When set, assertions sent to this service provider are encrypted with it.
        /// </summary>
        public X509Certificate2 EncryptionCertificate { get; set; }

        /// <summary>
        /// Whether the assertions sent to this service provider are signed.
        /// </summary>
        public bool SignAssertions { get; set; } = true;
    }
}
