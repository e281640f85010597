using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.Stores
{
    /// <summary>
    /// The identity provider's keys: the certificate it signs with and the keys it publishes.
    /// </summary>
    public interface ISamlSigningCertificateStore
    {
        /// <summary>
        /// The certificate, with its private key, that signs the messages sent now.
        /// </summary>
        Task<X509Certificate2> GetSigningCertificate();

        /// <summary>
        /// Every key a relying party may validate a signature with, including keys being rotated in or out.
        /// </summary>
        Task<IEnumerable<SamlSecurityKey>> GetValidationKeys();
    }
}
