/*
 * Contract for loading a principal's claims for a SAML client. It also rewrites a set of claims
 * through a string-to-string mapping into SAML claims.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Services;

public interface ISamlClaimsService
{
    Task<IList<Claim>> GetUserClaims(ClaimsPrincipal subject, SamlClient client);

    IEnumerable<Claim> MapToSamlClaims(
        IDictionary<string, string> claimsMapping, 
        IEnumerable<Claim> claims);
}
