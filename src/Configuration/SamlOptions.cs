using System;

namespace Cydetra.Saml.Configuration
{
    /// <summary>
    /// Options shared by every SAML role of the plug-in.
    /// </summary>
    public class SamlOptions
    {
        /// <summary>
        /// Whether validated and generated SAML messages are written to the log.
        /// </summary>
        public bool LogSamlMessages { get; set; }

        /// <summary>
        /// Binding used to send an artifact to the service provider: HTTP-POST or HTTP-Redirect.
        /// </summary>
        public string ArtifactDeliveryBindingType { get; set; } = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";

        /// <summary>
        /// How long a stored message can be resolved by its artifact, counted from its issue instant.
        /// </summary>
        public TimeSpan ArtifactLifeTime { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Clock skew, in seconds, allowed when comparing message times.
        /// </summary>
        public int TimeComparisonTolerance { get; set; }

        /// <summary>
        /// How old a message's issue instant may be before the message is no longer trusted.
        /// </summary>
        public TimeSpan MessageTrustLength { get; set; } = TimeSpan.FromMinutes(6);
    }
}
