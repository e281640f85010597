using System.Collections.Generic;

namespace Cydetra.Saml.Configuration
{
    /// <summary>
    /// Options of the SAML identity provider.
    /// </summary>
    public class SamlIdpOptions : SamlOptions
    {
        /// <summary>
        /// Path segment under which every SAML endpoint is served.
        /// </summary>
        public string SamlEndpoint { get; set; } = "saml";

        /// <summary>
        /// The host's pages and the parameter names used to reach them.
        /// </summary>
        public SamlUserInteractionOptions UserInteraction { get; set; } = new SamlUserInteractionOptions();

        /// <summary>
        /// Options for the metadata document.
        /// </summary>
        public SamlMetadataOptions Metadata { get; set; } = new SamlMetadataOptions();

        /// <summary>
        /// Content security policy applied to the pages the plug-in answers.
        /// </summary>
        public SamlCspOptions CspOptions { get; set; } = new SamlCspOptions();

        /// <summary>
        /// Claim type to SAML attribute name mapping, used for service providers without their own.
        /// </summary>
        public IDictionary<string, string> DefaultClaimMapping { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// NameID format used when neither the service provider nor the request names one.
        /// </summary>
        public string DefaultNameIdentifierFormat { get; set; } = "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified";

        /// <summary>
        /// Whether an invalid logout request ends in an error instead of still signing the user out.
        /// </summary>
        public bool RequireValidSamlLogoutRequests { get; set; }

        /// <summary>
        /// Whether ArtifactResolve requests must carry a valid signature.
        /// </summary>
        public bool RequireSignedArtifactResolveRequests { get; set; }

        /// <summary>
        /// Whether ArtifactResponse messages must carry a valid signature.
        /// </summary>
        public bool RequireSignedArtifactResponses { get; set; }

        /// <summary>
        /// Whether logout requests must carry a valid signature.
        /// </summary>
        public bool RequireSignedLogoutRequests { get; set; }

        /// <summary>
        /// Whether logout responses must carry a valid signature.
        /// </summary>
        public bool RequireSignedLogoutResponses { get; set; }

        /// <summary>
        /// Whether a logout request is only accepted while its subject is signed in.
        /// </summary>
        public bool RequireAuthenticatedUserForLogoutRequests { get; set; }

        /// <summary>
        /// Whether IdP-initiated logout reaches the other service providers through iframes rather
        /// than one after the other.
        /// </summary>
        public bool UseIFramesForSlo { get; set; } = true;

        /// <summary>
        /// Whether authentication requests must be signed; also advertised in the metadata.
        /// </summary>
        public bool WantAuthenticationRequestsSigned { get; set; }

        /// <summary>
        /// Whether the bearer subject confirmation data carries a NotBefore time.
        /// </summary>
        public bool IncludeSubjectConfirmationDataNotBefore { get; set; }

        /// <summary>
        /// Whether assertions are encrypted with RSA PKCS#1 v1.5 key transport instead of RSA-OAEP.
        /// </summary>
        public bool UseLegacyRsaEncryption { get; set; }

        /// <summary>
        /// Licence holder and key, checked before any SAML request is handled.
        /// </summary>
        public string Licensee { get; set; }

        public string LicenseKey { get; set; }
    }
}
