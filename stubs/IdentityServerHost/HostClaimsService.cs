// Stand-in for the identity server that hosts the SAML plug-in: the user's claims are those of the
// sign-in cookie.
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;

namespace IdentityServerHost
{
    public class HostClaimsService(ILogger<ISamlClaimsService> logger) : SamlBaseClaimsService(logger)
    {
        protected override Task<IList<Claim>> GetIssuedClaims(ClaimsPrincipal subject, SamlClient client)
        {
            return Task.FromResult<IList<Claim>>(subject.Claims.ToList());
        }
    }
}
