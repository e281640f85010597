using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Cydetra.Saml.Configuration;

namespace Cydetra.Saml.Services;

/// <summary>
/// Signs SAML XML with the identity provider's certificate.
/// </summary>
public interface ISamlSigningService
{
    /// <summary>
    /// Adds an enveloped XML signature to <paramref name="element"/>, placed right after its Issuer
    /// as the SAML schemas require, with the algorithms of <paramref name="options"/>.
    /// </summary>
    /// <returns>The signed element (the same element, now holding its signature).</returns>
    XmlElement Sign(XmlElement element, X509Certificate2 certificate, SigningOptions options);
}
