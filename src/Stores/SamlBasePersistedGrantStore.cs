/*
 * Base for persisted grant stores that keep grants as JSON text: subclasses implement Get, Store
 * and Remove and call Serialize and Deserialize, which share one static set of serializer options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Stores
{
    public abstract class SamlBasePersistedGrantStore : ISamlPersistedGrantStore
    {
        public abstract Task<SamlPersistedGrant> Get(string key);

        public abstract Task Store(SamlPersistedGrant grant);

        public abstract Task Remove(string key);

        protected SamlPersistedGrant Deserialize(string persistedGrantData)
        {
            // Null text maps to a null grant instead of reaching the serializer, and Serialize
            // below does the same for a null grant.
            if (persistedGrantData == null) return null;

            return JsonSerializer.Deserialize<SamlPersistedGrant>(persistedGrantData, JsonOptions);
        }

        protected string Serialize(SamlPersistedGrant grant)
        {
            if (grant == null) return null;

            return JsonSerializer.Serialize(grant, JsonOptions);
        }

        /// <summary>
        /// The converter lets the abstract grant type round-trip by writing and reading a type
        /// discriminator.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new SamlPersistedGrantConverter() }
        };
    }
}
