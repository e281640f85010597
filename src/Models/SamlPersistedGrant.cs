using System;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// Represents a saml persisted grant
    /// </summary>
    public abstract class SamlPersistedGrant
    {
        /// <summary>
        /// Receiving service provider entity id
        /// </summary>
        public string EntityId { get; set; }

        /// <summary>
        /// The grant type
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// The creation time
        /// </summary>
        public DateTime CreationTime { get; set; }

        /// <summary>
        /// The expiration time
        /// </summary>
        public DateTime Expiration { get; set; }

        /// <summary>
        /// The key
        /// </summary>
        public string Key { get; set; }
    }
}
