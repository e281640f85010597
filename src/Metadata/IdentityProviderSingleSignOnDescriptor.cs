using System;
using System.Collections.Generic;

namespace Cydetra.IdentityModel.Metadata
{
    /// <summary>
    /// The identity provider role (IDPSSODescriptor) of an entity's metadata.
    /// </summary>
    public class IdentityProviderSingleSignOnDescriptor : RoleDescriptor
    {
        /// <summary>
        /// Tells service providers that their authentication requests must be signed.
        /// </summary>
        public bool WantAuthenticationRequestsSigned { get; set; }

        public ICollection<Uri> NameIdentifierFormats { get; } = new List<Uri>();

        public ICollection<ProtocolEndpoint> SingleSignOnServices { get; } = new List<ProtocolEndpoint>();

        public ICollection<ProtocolEndpoint> SingleLogoutServices { get; } = new List<ProtocolEndpoint>();

        /// <summary>
        /// Artifact resolution services by their index, which is unique within the role.
        /// </summary>
        public IDictionary<int, IndexedEndpoint> ArtifactResolutionServices { get; } = new Dictionary<int, IndexedEndpoint>();
    }
}
