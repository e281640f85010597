using System.Threading.Tasks;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Generators;

/// <summary>
/// Answers a validated SAML message with a response delivered by one of the three front-channel
/// bindings.
/// </summary>
public interface ISamlResponseGenerator
{
    Task<GeneratedMessage> CreatePostBindingResponse(ValidatedSamlMessage request, string issuerUri);

    Task<GeneratedMessage> CreateRedirectBindingResponse(ValidatedSamlMessage request, string issuerUri);

    /// <summary>
    /// Stores the response under a new artifact and sends the artifact instead;
    /// <paramref name="arsEndpointIndex"/> is the index of this provider's artifact resolution
    /// service that the receiver resolves it at.
    /// </summary>
    Task<GeneratedMessage> CreateArtifactBindingResponse(ValidatedSamlMessage request, string issuerUri, int arsEndpointIndex = 0);
}
