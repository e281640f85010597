using System.Xml;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.MessageSerialization.Interfaces;

/// <summary>
/// Writes a SAML protocol message as XML.
/// </summary>
public interface ISamlMessageXmlSerializer
{
    /// <summary>
    /// Serialises the message (and a response's assertion) into a new document, unsigned; a message
    /// without an ID is given one first.
    /// </summary>
    XmlDocument Serialize(SamlMessage message);
}
