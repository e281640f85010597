using System.Collections.Generic;
using Cydetra.IdentityModel.Metadata;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// An entity's SAML metadata (EntityDescriptor): its entity ID and the roles it plays.
    /// </summary>
    public class SamlEntityDescriptor
    {
        public EntityId EntityId { get; set; }

        public ICollection<RoleDescriptor> RoleDescriptors { get; } = new List<RoleDescriptor>();
    }
}
