using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Stores
{
    /// <summary>
    /// Keeps the messages sent by artifact until the receiver resolves them.
    /// </summary>
    public interface ISamlArtifactStore
    {
        /// <summary>
        /// The data stored under the artifact, or null when there is none.
        /// </summary>
        Task<SamlArtifactData> Get(string artifact);

        Task Store(string artifact, SamlArtifactData artifactData);

        Task Remove(string artifact);
    }
}
