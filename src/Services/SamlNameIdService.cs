using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens.Saml2;

namespace Cydetra.Saml.Services;

/// <inheritdoc />
public class SamlNameIdService : ISamlNameIdService
{
    /// <summary>
    /// The value of the subject's <paramref name="claimType"/> claim as a NameID without a format
    /// (the NameID generator picks the format); null when there is no subject or no such claim.
    /// </summary>
    public Task<Saml2NameIdentifier> GetCurrentUser(ClaimsPrincipal subject, string claimType)
    {
        var value = subject?.FindFirst(claimType)?.Value;

        // Callers treat null as "no user", so an empty claim is reported the same way.
        return Task.FromResult(string.IsNullOrWhiteSpace(value) ? null : new Saml2NameIdentifier(value));
    }
}
