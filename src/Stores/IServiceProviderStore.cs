using System.Collections.Generic;
using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Stores;

/// <summary>
/// Reads service provider settings.
/// </summary>
public interface IServiceProviderStore
{
    /// <summary>
    /// Finds the service provider by ID
    /// </summary>
    /// <param name="entityId">The service provider entity ID</param>
    /// <returns>The service provider, or null if it cannot be resolved</returns>
    Task<ServiceProvider> FindServiceProviderByEntityId(string entityId);
    
    /// <summary>
    /// Get all service providers that are compatible with IdP-initiated SSO.
    /// </summary>
    /// <returns>Collection of supported service providers</returns>
    Task<IEnumerable<ServiceProvider>> GetIdpInitiatedCompatibleSsoServiceProviders();
    
    /// <summary>
    /// Get all service provider entity IDs that are configured.
    /// </summary>
    /// <returns>Collection of service provider entity IDs</returns>
    Task<IEnumerable<string>> GetAllEntityIds();
}
