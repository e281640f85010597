using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Services;

/// <summary>
/// Finds the service provider whose entity id gives an artifact's source id.
/// </summary>
public interface ISamlArtifactServiceProviderResolver
{
    Task<ServiceProvider> FindServiceProvider(byte[] artifactSourceId);
}
