using System.Security.Cryptography.X509Certificates;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Generators
{
    /// <summary>
    /// Common start of a metadata generator: the entity descriptor that each role descriptor is
    /// then added to.
    /// </summary>
    public abstract class BaseMetadataGenerator
    {
        /// <summary>
        /// Creates the entity descriptor for <paramref name="entityId"/>, with no role yet. The keys are
        /// published by the role descriptors that the derived generator adds (from all validation keys,
        /// so that rotated keys stay listed), so the signing certificate and the metadata options add
        /// nothing at this level.
        /// </summary>
        protected SamlEntityDescriptor GenerateEntityDescriptor(string entityId, X509Certificate2 signingCertificate, SamlMetadataOptions metadataOptions)
        {
            return new SamlEntityDescriptor
            {
                EntityId = new EntityId(entityId)
            };
        }
    }
}
