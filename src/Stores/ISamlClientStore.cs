using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Stores;

/// <summary>
/// Looks up SAML client settings by entity id.
/// </summary>
public interface ISamlClientStore
{
    /// <summary>
    /// Finds the SAML service provider by ID
    /// </summary>
    /// <param name="clientId">The SAML service provider entity ID</param>
    /// <returns>The service provider, or null if it cannot be resolved</returns>
    Task<SamlClient> FindClientById(string clientId);
}
