using Cydetra.Saml.Exceptions;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// An ArtifactResolve request: asks the issuer of an artifact for the message stored under it.
    /// </summary>
    public class SamlArtifactResolutionRequest : SamlMessage
    {
        public SamlArtifactResolutionRequest()
        {
        }

        /// <summary>
        /// Parses an ArtifactResolve. Malformed XML throws an XmlException, any other root element
        /// or a missing Artifact a SamlException.
        /// </summary>
        public SamlArtifactResolutionRequest(string xml)
        {
            var root = LoadProtocolElement(xml, "ArtifactResolve");
            this.ReadMessage(root);

            var artifact = root["Artifact", ProtocolNamespace]
                           ?? throw new SamlException("ArtifactResolve has no Artifact");
            this.Artifact = artifact.InnerText.Trim();
        }

        /// <summary>
        /// The artifact to resolve, base64 encoded.
        /// </summary>
        public string Artifact { get; set; }
    }
}
