using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Cydetra.Saml.Services
{
    /// <summary>
    /// Checks the signatures service providers put on their messages.
    /// </summary>
    public interface ISamlSignatureValidationService
    {
        /// <summary>
        /// Checks the query-string signature of a redirect binding message: the Signature
        /// parameter over messageParameter (SAMLRequest or SAMLResponse), RelayState and SigAlg
        /// exactly as they appear in rawUrl.
        /// </summary>
        bool IsValidRedirectBindingSignature(string rawUrl, string messageParameter, IEnumerable<X509Certificate2> certificates);

        /// <summary>
        /// Checks the enveloped XML signature that is a child of signedElement and covers it.
        /// </summary>
        bool IsValidXmlSignature(XmlElement signedElement, IEnumerable<X509Certificate2> certificates);
    }
}
