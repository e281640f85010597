/*
 * Maps an artifact source ID back to a service provider. It computes the source ID of every stored
 * entity ID, compares each one byte for byte with the input, and loads the provider for the first
 * match.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cydetra.Saml.Models;
using Cydetra.Saml.Stores;

namespace Cydetra.Saml.Services
{
    public class SamlArtifactServiceProviderResolver : ISamlArtifactServiceProviderResolver
    {
        private readonly IServiceProviderStore serviceProviderStore;
        private readonly ISamlArtifactService artifactService;
        
        public SamlArtifactServiceProviderResolver(IServiceProviderStore serviceProviderStore, ISamlArtifactService artifactService)
        {
            this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException(nameof(serviceProviderStore));
            this.artifactService = artifactService ?? throw new ArgumentNullException(nameof(artifactService));
        }

        public async Task<ServiceProvider> FindServiceProvider(byte[] artifactSourceId)
        {
            // Null or empty input is rejected with ArgumentException, not ArgumentNullException.
            if (artifactSourceId == null || !artifactSourceId.Any())
            {
                throw new ArgumentException("Invalid Source ID");
            }

            // A null entity ID list, or no ID whose computed source ID matches, leaves found null,
            // so the method returns null instead of throwing.
            var found = (await serviceProviderStore.GetAllEntityIds())?.FirstOrDefault(x => artifactService.CreateSourceId(x).SequenceEqual(artifactSourceId));
            if (found != null)
            {
                return await serviceProviderStore.FindServiceProviderByEntityId(found);
            }

            return null;
        }
    }
}
