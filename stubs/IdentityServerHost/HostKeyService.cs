// Stand-in for the identity server that hosts the SAML plug-in: one self-signed RSA certificate,
// made at start, signs with RS256.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Cydetra.Saml.Services;

namespace IdentityServerHost
{
    public class HostKeyService : SamlBaseKeyService
    {
        private readonly X509SecurityKey key;

        public HostKeyService()
        {
            // The RSA key is not disposed: the certificate's private key needs it for as long as
            // the host runs.
            var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=IdentityServerHost SAML signing", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
            this.key = new X509SecurityKey(certificate);
        }

        public override Task<IEnumerable<SamlSecurityKey>> GetValidationKeys()
        {
            return Task.FromResult<IEnumerable<SamlSecurityKey>>(new[] { CreateSamlSecurityKey(this.key, SecurityAlgorithms.RsaSha256) });
        }

        protected override Task<SigningCredentials?> GetSigningCredentialsFromKeyStore()
        {
            return Task.FromResult<SigningCredentials?>(new SigningCredentials(this.key, SecurityAlgorithms.RsaSha256));
        }
    }
}
