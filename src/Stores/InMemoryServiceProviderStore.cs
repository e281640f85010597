/*
 * Serves service provider configurations from a collection fixed at construction, answering
 * lookups by entity ID, the providers that allow IdP-initiated SSO, and all entity IDs; each
 * result is computed at once and wrapped in a completed task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Stores
{
    public class InMemoryServiceProviderStore : IServiceProviderStore
    {
        private readonly IEnumerable<ServiceProvider> serviceProviders;

        public InMemoryServiceProviderStore()
        {
            this.serviceProviders = new List<ServiceProvider>();
        }

        public InMemoryServiceProviderStore(IEnumerable<ServiceProvider> serviceProviders)
        {
            this.serviceProviders = serviceProviders ??
                                    throw new System.ArgumentNullException(nameof(serviceProviders));
        }

        public Task<ServiceProvider> FindServiceProviderByEntityId(string entityId)
        {
            // Matches by ordinal string equality and returns the first match, or null when none
            // matches, so a later duplicate with the same entity ID is never returned.
            return Task.FromResult(this.serviceProviders.FirstOrDefault(x => x.EntityId == entityId));
        }

        public Task<IEnumerable<ServiceProvider>> GetIdpInitiatedCompatibleSsoServiceProviders()
        {
            return Task.FromResult(this.serviceProviders.Where(x => x.AllowIdpInitiatedSso));
        }

        public Task<IEnumerable<string>> GetAllEntityIds()
        {
            return Task.FromResult(this.serviceProviders.Select(x => x.EntityId));
        }
    }
}
