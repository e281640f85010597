using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Services;

/// <summary>
/// Maps the source id carried in an artifact back to the service provider that issued it.
/// </summary>
public interface ISamlArtifactIssuerResolver
{
    
    /// <summary>
    /// Given an artifact source id, resolve the service provider that owns it
    /// </summary>
    /// <returns>The service provider, or null if it cannot be resolved</returns>
    Task<ServiceProvider> ResolveServiceProvider(byte[] artifactSourceId);
}
