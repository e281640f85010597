using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;

namespace Cydetra.Saml.Services;

/// <summary>
/// Encrypts SAML XML for its recipient.
/// </summary>
public interface ISamlEncryptionService
{
    /// <summary>
    /// Encrypts the whole element for the holder of <paramref name="publicKey"/>'s private key.
    /// </summary>
    /// <returns>The EncryptedData element, in a document of its own.</returns>
    Task<XmlElement> CreateEncryptedXml(XmlElement xmlElement, AsymmetricAlgorithm publicKey);
}
