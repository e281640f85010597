using System;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// A message stored under an artifact until the entity it was sent to resolves it.
    /// </summary>
    public class SamlArtifactData
    {
        /// <summary>
        /// Entity the artifact was issued to; only it may resolve the artifact.
        /// </summary>
        public string EntityId { get; set; }

        /// <summary>
        /// The message XML.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Local name of the message's root element, such as LogoutRequest.
        /// </summary>
        public string MessageType { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime Expiration { get; set; }
    }
}
