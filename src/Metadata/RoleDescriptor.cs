using System;
using System.Collections.Generic;

namespace Cydetra.IdentityModel.Metadata
{
    /// <summary>
    /// One role an entity plays in SAML metadata. As in the metadata schema, the keys and the
    /// supported protocols belong to every role.
    /// </summary>
    public abstract class RoleDescriptor
    {
        public ICollection<KeyDescriptor> Keys { get; } = new List<KeyDescriptor>();

        /// <summary>
        /// Protocol URIs written to protocolSupportEnumeration.
        /// </summary>
        public ICollection<Uri> ProtocolsSupported { get; } = new List<Uri>();
    }
}
