/*
 * Contract for validating a single logout request from request parameters, binding type, raw and
 * root URLs and issuer URI. The subject is optional and defaults to null.
 */
using System.Collections.Specialized;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Cydetra.Saml.Validation;

public interface ISamlSingleLogoutRequestValidator
{
    Task<SamlValidationResult> Validate(
        NameValueCollection parameters, 
        string bindingType,
        string rawUrl,
        string rootUrl,
        string issuerUri,
        ClaimsPrincipal subject = null);
}
