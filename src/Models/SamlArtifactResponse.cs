using System.Linq;
using System.Xml;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// An ArtifactResponse: answers an ArtifactResolve with the message stored under the artifact.
    /// It is a status response like any other, so the validators that accept a SamlResponse
    /// (ServiceProviderValidator) accept it too.
    /// </summary>
    public class SamlArtifactResponse : SamlResponse
    {
        public SamlArtifactResponse()
        {
        }

        /// <summary>
        /// Parses an ArtifactResponse and cuts out the message it carries. Malformed XML throws an
        /// XmlException, any other root element or a missing Status a SamlException.
        /// </summary>
        public SamlArtifactResponse(string xml)
        {
            var root = LoadProtocolElement(xml, "ArtifactResponse");
            this.ReadResponse(root);

            var message = GetCarriedMessage(root);
            if (message != null)
            {
                this.SamlMessageType = message.LocalName;
                this.SamlMessageXml = GetStandaloneXml(message);
            }
        }

        /// <summary>
        /// The message an ArtifactResponse element carries, or null. The schema puts it after
        /// Status, as the last element; it is absent when the artifact could not be resolved.
        /// </summary>
        internal static XmlElement GetCarriedMessage(XmlElement root)
        {
            return root.ChildNodes
                .OfType<XmlElement>()
                .SkipWhile(x => !(x.NamespaceURI == ProtocolNamespace && x.LocalName == "Status"))
                .Skip(1)
                .FirstOrDefault();
        }

        /// <summary>
        /// Local name of the carried message, such as LogoutRequest; null when there is none.
        /// </summary>
        public string SamlMessageType { get; set; }

        /// <summary>
        /// The carried message's XML as a document of its own; null when there is none.
        /// </summary>
        public string SamlMessageXml { get; set; }
    }
}
