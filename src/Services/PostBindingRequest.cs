using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Cydetra.Saml.Configuration;

namespace Cydetra.Saml.Services;

/// <summary>
/// A message to be sent by the HTTP-POST binding.
/// </summary>
public class PostBindingRequest
{
    public XmlDocument Message { get; set; }

    /// <summary>
    /// The form field carrying the message: SAMLRequest or SAMLResponse.
    /// </summary>
    public string MessageParameter { get; set; }

    public string RelayState { get; set; }

    /// <summary>
    /// Signs the message XML when set; null sends the message as given (for one that is already signed).
    /// </summary>
    public X509Certificate2 SigningCertificate { get; set; }

    public string SignatureAlgorithm { get; set; }

    public SigningOptions SigningOptions { get; set; }

    /// <summary>
    /// The URL the form posts to.
    /// </summary>
    public string Destination { get; set; }
}
