/*
 * Adapts artifact storage onto the persisted grant service: each call checks the artifact string
 * and then hands the work to the service, returning the service's task.
 */
using System;
using System.Threading.Tasks;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.Stores
{
    public class SamlPersistedGrantArtifactStore : ISamlArtifactStore
    {
        private readonly ISamlPersistedGrantService persistedGrantService;

        public SamlPersistedGrantArtifactStore(ISamlPersistedGrantService persistedGrantService)
        {
            this.persistedGrantService =
                persistedGrantService ?? throw new ArgumentNullException(nameof(persistedGrantService));
        }

        public Task<SamlArtifactData> Get(string artifact)
        {
            // A blank artifact reads as not found, while Store and Remove below reject a blank
            // artifact with ArgumentNullException, even when it is whitespace rather than null.
            if (string.IsNullOrWhiteSpace(artifact))
            {
                return Task.FromResult<SamlArtifactData>(null);
            }

            return this.persistedGrantService.GetArtifact(artifact);
        }

        public Task Store(string artifact, SamlArtifactData artifactData)
        {
            if (string.IsNullOrWhiteSpace(artifact))
            {
                throw new ArgumentNullException(nameof(artifact));
            }

            // Null artifact data is rejected here before the service sees it.
            if (artifactData == null)
            {
                throw new ArgumentNullException(nameof(artifactData));
            }

            return this.persistedGrantService.StoreArtifact(artifact, artifactData);
        }

        public Task Remove(string artifact)
        {
            if (string.IsNullOrWhiteSpace(artifact))
            {
                throw new ArgumentNullException(nameof(artifact));
            }

            return this.persistedGrantService.RemoveArtifact(artifact);
        }
    }
}
