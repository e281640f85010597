/*
 * Keeps persisted grants in a thread-safe dictionary keyed by grant key for the life of the
 * instance; Store only adds, Get reads and Remove deletes, and each completes synchronously.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Stores
{
    internal class SamlInMemoryPersistedGrantStore : ISamlPersistedGrantStore
    {
        private readonly ConcurrentDictionary<string, SamlPersistedGrant> repository;

        public SamlInMemoryPersistedGrantStore()
        {
            this.repository = new ConcurrentDictionary<string, SamlPersistedGrant>();
        }

        internal SamlInMemoryPersistedGrantStore(ConcurrentDictionary<string, SamlPersistedGrant> repository)
        {
            // A null dictionary falls back to an empty one, so the store always has a repository
            // to use.
            this.repository = repository ?? new ConcurrentDictionary<string, SamlPersistedGrant>();
        }

        public Task<SamlPersistedGrant> Get(string key)
        {
            // Null, empty or whitespace keys return null without touching the dictionary.
            if (string.IsNullOrWhiteSpace(key))
            {
                return Task.FromResult<SamlPersistedGrant>(null);
            }

            if (!this.repository.TryGetValue(key, out var grant))
            {
                return Task.FromResult<SamlPersistedGrant>(null);
            }

            return Task.FromResult(grant);
        }

        public Task Store(SamlPersistedGrant grant)
        {
            if (grant == null)
            {
                throw new System.ArgumentNullException(nameof(grant));
            }

            // Adds only when the key is absent, so a second grant with the same key is silently
            // dropped and the first one stays.
            if (!this.repository.TryGetValue(grant.Key, out _))
            {
                this.repository[grant.Key] = grant;
            }

            return Task.CompletedTask;
        }

        public Task Remove(string key)
        {
            // Blank keys are ignored, and a key that is not present is a no-op, so removal does
            // not throw.
            if (!string.IsNullOrWhiteSpace(key))
            {
                this.repository.TryRemove(key, out _);
            }

            return Task.CompletedTask;
        }
    }
}
