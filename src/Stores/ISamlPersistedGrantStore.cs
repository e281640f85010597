/*
 * Contract for persisted SAML grants: get and remove by string key, and store a whole grant.
 */
using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Stores;

public interface ISamlPersistedGrantStore
{
    Task<SamlPersistedGrant> Get(string key);
    Task Store(SamlPersistedGrant grant);
    Task Remove(string key);
}
