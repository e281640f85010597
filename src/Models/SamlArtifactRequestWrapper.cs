using Cydetra.Saml.Exceptions;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// An authentication request received by the artifact binding: the ArtifactResponse that
    /// resolved the artifact, read as the request it carries.
    /// </summary>
    public class SamlArtifactRequestWrapper : SamlRequest
    {
        /// <summary>
        /// Parses an ArtifactResponse and then the request inside it.
        /// </summary>
        public SamlArtifactRequestWrapper(string xml)
        {
            var artifactResponse = new SamlArtifactResponse(xml);
            this.SamlRequestXml = artifactResponse.SamlMessageXml
                                  ?? throw new SamlException("ArtifactResponse carries no SAML request");

            this.ReadRequest(LoadProtocolElement(this.SamlRequestXml, "AuthnRequest", "LogoutRequest"));
        }

        /// <summary>
        /// The carried request's XML, as a document of its own.
        /// </summary>
        public string SamlRequestXml { get; }
    }
}
