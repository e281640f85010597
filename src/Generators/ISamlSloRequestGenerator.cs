/*
 * Contract for building a single logout request from one set of request data, with one method per
 * binding: redirect, POST and artifact. The artifact method returns the general GeneratedMessage
 * type rather than a binding-specific one.
 */
using System.Threading.Tasks;
using Cydetra.Saml.Generators.Models;

namespace Cydetra.Saml.Generators;

public interface ISamlSloRequestGenerator
{
    Task<GeneratedRedirectMessage> CreateRedirectBindingRequest(
        SamlSloRequestData sloRequestData);

    Task<GeneratedPostMessage> CreatePostBindingRequest(
        SamlSloRequestData sloRequestData);
    
    Task<GeneratedMessage> CreateArtifactBindingRequest(
        SamlSloRequestData sloRequestData);
}
