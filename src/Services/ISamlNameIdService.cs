using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens.Saml2;

namespace Cydetra.Saml.Services;

/// <summary>
/// Builds the NameID that identifies the user to a service provider.
/// </summary>
public interface ISamlNameIdService
{
    Task<Saml2NameIdentifier> GetCurrentUser(ClaimsPrincipal subject, string claimType);
}
