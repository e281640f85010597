/*
 * Encrypts a SAML XML element for a service provider's RSA public key using XML Encryption. A
 * fresh AES-256 key encrypts the element, that key is wrapped with RSA, and the wrapped key is
 * placed inside the KeyInfo of the returned EncryptedData. The options choose whether the key wrap
 * uses RSA PKCS#1 v1.5 or RSA-OAEP.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Xml;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Exceptions;

namespace Cydetra.Saml.Services
{
    /// <summary>
    /// Service for encrypting SAML assertions.
    /// </summary>
    public class SamlEncryptionService : ISamlEncryptionService
    {
        /// <summary>
        /// UseLegacyRsaEncryption is read from these options on every call, and it controls both
        /// the key-wrap algorithm URI and the padding used.
        /// </summary>
        private readonly SamlIdpOptions options;

        /// <summary>
        /// Initializes a new instance of the <see cref="SamlEncryptionService"/> class.
        /// </summary>
        /// <param name="options">The saml idp options.</param>
        public SamlEncryptionService(SamlIdpOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// Encrypts and returns a SAML XML element.
        /// </summary>
        /// <param name="xmlElement">The xml element to be encrypted.</param>
        /// <param name="publicKey">Public key.</param>
        /// <returns>An encrypted <see cref="XmlElement"/></returns>
        public Task<XmlElement> CreateEncryptedXml(XmlElement xmlElement, AsymmetricAlgorithm publicKey)
        {
            if (publicKey == null)
            {
                throw new ArgumentNullException(nameof(publicKey));
            }

            return Aes256Cbc(xmlElement, publicKey);
        }

        private Task<XmlElement> Aes256Cbc(XmlElement xmlElement, AsymmetricAlgorithm publicKey)
        {
            // Only RSA keys are accepted. Any other AsymmetricAlgorithm, such as an ECDsa key, is
            // rejected with SamlNotSupportedException before any work is done.
            if (!(publicKey is RSA rsa))
            {
                throw new SamlNotSupportedException("Unsupported public key");
            }

            // The algorithm URI written here must match the padding chosen in EncryptKey below, or
            // the recipient will unwrap the key with the wrong scheme.
            var encryptedKey = new EncryptedKey
            {
                // Default should be "http://www.w3.org/2001/04/xmlenc#rsa-oaep-mgf1p" https://www.w3.org/TR/xmlenc-core1/#sec-Alg-EncryptionMethod
                EncryptionMethod = new EncryptionMethod(options.UseLegacyRsaEncryption ? EncryptedXml.XmlEncRSA15Url : EncryptedXml.XmlEncRSAOAEPUrl)
            };

            var encryptedXml = new EncryptedXml();
            byte[] cipherBytes;
            using (var aes = Aes.Create())
            {
                // Setting KeySize clears the key that Aes.Create generated, so reading Key below
                // produces a new 256-bit key. This line must therefore come before that read.
                aes.KeySize = 256;

                // The third argument selects OAEP padding. It is the inverse of the legacy flag,
                // so it agrees with the EncryptionMethod URI set above.
                encryptedKey.CipherData = new CipherData(EncryptedXml.EncryptKey(aes.Key, rsa, !options.UseLegacyRsaEncryption));
                // Passing false encrypts the whole element rather than only its content, which is
                // why the Type below is the element URI.
                cipherBytes = encryptedXml.EncryptData(xmlElement, aes, false);
            }

            var encryptedData = new EncryptedData
            {
                Type = EncryptedXml.XmlEncElementUrl,
                EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url),
                CipherData = { CipherValue = cipherBytes },
                KeyInfo = new KeyInfo()
            };

            encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));

            // All of the work is synchronous, and the result is wrapped in a completed task to
            // satisfy the async interface.
            return Task.FromResult(encryptedData.GetXml());
        }
    }
}
