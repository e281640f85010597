/*
 * Contract over a user session: fetch its user, and record or list service provider ids.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Cydetra.Saml.Services;

public interface ISamlUserSessionService
{
    Task<ClaimsPrincipal> GetUser();
    Task AddServiceProvider(string serviceProviderId);
    Task<IEnumerable<string>> GetServiceProviders();
}
