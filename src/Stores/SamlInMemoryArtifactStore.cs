using System.Collections.Concurrent;
using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Stores
{
    /// <summary>
    /// Keeps artifacts in this process's memory: they are lost on restart and not shared between
    /// servers, so it suits development and single-server hosts only.
    /// </summary>
    public class SamlInMemoryArtifactStore : ISamlArtifactStore
    {
        // Browsers and the back channel reach the store on different requests at the same time.
        private readonly ConcurrentDictionary<string, SamlArtifactData> artifacts = new ConcurrentDictionary<string, SamlArtifactData>();

        public Task<SamlArtifactData> Get(string artifact)
        {
            return Task.FromResult(artifacts.TryGetValue(artifact, out var artifactData) ? artifactData : null);
        }

        public Task Store(string artifact, SamlArtifactData artifactData)
        {
            artifacts[artifact] = artifactData;
            return Task.CompletedTask;
        }

        public Task Remove(string artifact)
        {
            artifacts.TryRemove(artifact, out _);
            return Task.CompletedTask;
        }
    }
}
