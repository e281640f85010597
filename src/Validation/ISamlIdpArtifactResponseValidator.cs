/*
 * Contract for validating an artifact response string against the id of its artifact request.
 */
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens.Saml2;

namespace Cydetra.Saml.Validation;

public interface ISamlIdpArtifactResponseValidator
{
    Task<SamlValidationResult> Validate(string response, Saml2Id artifactRequestId);
}
