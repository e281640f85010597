using System;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// Represents a saml artifact
    /// </summary>
    public class SamlArtifactPersistedGrant : SamlPersistedGrant
    {
        /// <summary>
        /// Empty constructor for json deserialization
        /// </summary>
        public SamlArtifactPersistedGrant()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SamlArtifactPersistedGrant"/> class.
        /// </summary>
        public SamlArtifactPersistedGrant(string key, SamlArtifactData artifactData)
        {
            // The key is required because it is the store lookup key; callers pass the hashed
            // artifact, not the raw value.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (artifactData == null)
            {
                throw new ArgumentNullException(nameof(artifactData));
            }

            this.Key = key;
            EntityId = artifactData.EntityId;
            Message = artifactData.Message;
            MessageType = artifactData.MessageType;
            CreationTime = artifactData.CreationTime;
            Expiration = artifactData.Expiration;
            // The type tag marks this grant kind, presumably for telling grant kinds apart in the
            // store.
            Type = "Artifact";
        }

        /// <summary>
        /// The message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The message type
        /// </summary>
        public string MessageType { get; set; }
    }
}
