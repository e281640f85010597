/*
 * Contract that takes a validated SAML message and asynchronously yields an interaction response.
 */
using System.Threading.Tasks;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Generators;

public interface ISamlSingleSignOnInteractionGenerator
{
    Task<SamlInteractionResponse> ProcessInteraction(ValidatedSamlMessage request);
}
