using System.Threading.Tasks;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Services;

/// <summary>
/// Resolves an artifact received from a service provider at that provider's artifact resolution service.
/// </summary>
public interface ISamlArtifactResolutionService
{
    Task<ValidatedSamlMessage> ResolveArtifact(string artifact, string issuerUri);
}
