using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Cydetra.Saml.Exceptions;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.Stores
{
    /// <summary>
    /// The identity provider's keys as the host's key service hands them out.
    /// </summary>
    public class SamlSigningCertificateStore : ISamlSigningCertificateStore
    {
        private readonly ISamlKeyService keyService;

        public SamlSigningCertificateStore(ISamlKeyService keyService)
        {
            this.keyService = keyService ?? throw new ArgumentNullException(nameof(keyService));
        }

        public async Task<X509Certificate2> GetSigningCertificate()
        {
            var credentials = await this.keyService.GetSigningCredentials();

            // XML signatures carry the certificate in their KeyInfo and metadata publishes it, so a
            // bare key will not do.
            if (credentials?.Key is X509SecurityKey x509Key && x509Key.Certificate != null)
            {
                return x509Key.Certificate;
            }

            throw new SigningKeyException("The signing credentials hold no X.509 certificate");
        }

        public Task<IEnumerable<SamlSecurityKey>> GetValidationKeys()
        {
            return this.keyService.GetValidationKeys();
        }
    }
}
