using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Cydetra.Saml.Services
{
    /// <summary>
    /// Checks service providers' signatures: the query-string signature of the redirect binding and
    /// the enveloped XML signature of the other bindings.
    /// </summary>
    public class SamlSignatureValidationService : ISamlSignatureValidationService
    {
        public bool IsValidRedirectBindingSignature(string rawUrl, string messageParameter, IEnumerable<X509Certificate2> certificates)
        {
            var parameters = ParseRawQuery(rawUrl);
            if (!parameters.TryGetValue(messageParameter, out var message)
                || !parameters.TryGetValue("SigAlg", out var sigAlg)
                || !parameters.TryGetValue("Signature", out var signature))
            {
                return false;
            }

            // The signature covers the parameters as they were sent, still URL-encoded, in this
            // order (SAML bindings 3.4.4.1); decoding and re-encoding could change the bytes.
            var signedQuery = messageParameter + "=" + message;
            if (parameters.TryGetValue("RelayState", out var relayState))
            {
                signedQuery += "&RelayState=" + relayState;
            }

            signedQuery += "&SigAlg=" + sigAlg;

            var hashAlgorithm = GetHashAlgorithm(WebUtility.UrlDecode(sigAlg));
            if (hashAlgorithm == null)
            {
                return false;
            }

            byte[] signatureBytes;
            try
            {
                signatureBytes = Convert.FromBase64String(WebUtility.UrlDecode(signature));
            }
            catch (FormatException)
            {
                return false;
            }

            var data = Encoding.UTF8.GetBytes(signedQuery);
            foreach (var certificate in certificates)
            {
                using var publicKey = certificate.GetRSAPublicKey();
                if (publicKey != null && publicKey.VerifyData(data, signatureBytes, hashAlgorithm.Value, RSASignaturePadding.Pkcs1))
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsValidXmlSignature(XmlElement signedElement, IEnumerable<X509Certificate2> certificates)
        {
            var id = signedElement.GetAttribute("ID");
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }

            var signatureElement = signedElement.ChildNodes
                .OfType<XmlElement>()
                .FirstOrDefault(x => x.LocalName == "Signature" && x.NamespaceURI == SignedXml.XmlDsigNamespaceUrl);
            if (signatureElement == null)
            {
                return false;
            }

            try
            {
                var document = signedElement.OwnerDocument;
                var signedXml = new SignedXml(document);
                signedXml.LoadXml(signatureElement);

                // Against signature wrapping: the one reference must be this element's own ID, and
                // that ID must find this element, so a valid signature over some other element of
                // the message is not taken for a signature of this one.
                if (signedXml.SignedInfo.References.Count != 1
                    || ((Reference)signedXml.SignedInfo.References[0]).Uri != "#" + id
                    || signedXml.GetIdElement(document, id) != signedElement)
                {
                    return false;
                }

                // Only the signature: the service provider's certificates are trusted as registered,
                // whatever their chain.
                return certificates.Any(certificate => signedXml.CheckSignature(certificate, true));
            }
            catch (CryptographicException)
            {
                // A malformed signature, or an algorithm this platform does not know.
                return false;
            }
        }

        /// <summary>
        /// The raw (still URL-encoded) value of each query parameter of the URL, by its name; the
        /// first one where a name repeats.
        /// </summary>
        private static Dictionary<string, string> ParseRawQuery(string rawUrl)
        {
            var parameters = new Dictionary<string, string>(StringComparer.Ordinal);

            // The URL is the request's own, so it has no fragment.
            var query = rawUrl.Substring(rawUrl.IndexOf('?') + 1);
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = pair.IndexOf('=');
                var name = separator < 0 ? pair : pair.Substring(0, separator);
                var value = separator < 0 ? string.Empty : pair.Substring(separator + 1);
                parameters.TryAdd(name, value);
            }

            return parameters;
        }

        private static HashAlgorithmName? GetHashAlgorithm(string signatureAlgorithm)
        {
            switch (signatureAlgorithm)
            {
                case SignedXml.XmlDsigRSASHA256Url:
                    return HashAlgorithmName.SHA256;
                case SignedXml.XmlDsigRSASHA1Url:
                    return HashAlgorithmName.SHA1;
                default:
                    return null;
            }
        }
    }
}
