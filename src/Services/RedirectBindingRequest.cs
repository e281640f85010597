using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Cydetra.Saml.Configuration;

namespace Cydetra.Saml.Services;

/// <summary>
/// A message to be sent by the HTTP-Redirect binding.
/// </summary>
public class RedirectBindingRequest
{
    public XmlDocument Message { get; set; }

    /// <summary>
    /// The query parameter carrying the message: SAMLRequest or SAMLResponse.
    /// </summary>
    public string MessageParameter { get; set; }

    public string RelayState { get; set; }

    /// <summary>
    /// Signs the query string when set; null sends it unsigned.
    /// </summary>
    public X509Certificate2 SigningCertificate { get; set; }

    /// <summary>
    /// The algorithm URI sent as SigAlg and used to sign the query string.
    /// </summary>
    public string SignatureAlgorithm { get; set; }

    public SigningOptions SigningOptions { get; set; }
}
