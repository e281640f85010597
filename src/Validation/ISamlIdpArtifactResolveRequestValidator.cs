/*
 * Contract for validating an artifact resolve request string against a root URL.
 */
using System.Threading.Tasks;

namespace Cydetra.Saml.Validation;

public interface ISamlIdpArtifactResolveRequestValidator
{
    Task<SamlValidationResult> Validate(string request, string rootUrl);
}
