/*
 * Contract for checking a return URL and parsing it into a validated SAML message.
 */
using System.Threading.Tasks;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Services;

public interface ISamlReturnUrlParser
{
    Task<ValidatedSamlMessage> ParseIntoValidatedRequest(string returnUrl);
    bool IsValidReturnUrl(string returnUrl);
}
