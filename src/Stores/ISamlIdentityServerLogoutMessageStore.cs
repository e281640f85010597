using System.Security.Claims;
using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Stores;

/// <summary>
/// Keeps logout requests started by a service provider until the sign-out pages need them.
/// </summary>
public interface ISamlIdentityServerLogoutMessageStore
{
    /// <summary>
    /// Stores a logout request in the transient store. 
    /// </summary>
    Task<SamlLogoutMessageStoreResult> Store(SamlClient client, ClaimsPrincipal user);

    /// <summary>
    /// Gets a stored logout request.
    /// </summary>
    Task<SamlLogoutMessage> Get(string logoutId);
}
