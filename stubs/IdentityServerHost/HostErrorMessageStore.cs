// Stand-in for the identity server that hosts the SAML plug-in: errors kept in memory until the
// error page shows them.
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Models;
using Cydetra.Saml.Stores;

namespace IdentityServerHost
{
    public class HostErrorMessageStore : ISamlErrorMessageStore
    {
        private readonly IMemoryCache cache;
        private readonly SamlIdpOptions options;

        public HostErrorMessageStore(IMemoryCache cache, SamlIdpOptions options)
        {
            this.cache = cache ?? throw new ArgumentNullException(nameof(cache));
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// Returns the error page's URL with the id the error is kept under.
        /// </summary>
        public Task<string> Store(SamlErrorMessage errorMessage)
        {
            var errorId = Guid.NewGuid().ToString("N");
            this.cache.Set(Key(errorId), errorMessage, TimeSpan.FromMinutes(10));
            var interaction = this.options.UserInteraction;
            return Task.FromResult($"{interaction.ErrorUrl}?{interaction.ErrorIdParameter}={errorId}");
        }

        public SamlErrorMessage Get(string errorId)
        {
            return errorId == null ? null : this.cache.Get<SamlErrorMessage>(Key(errorId));
        }

        private static string Key(string errorId) => "error:" + errorId;
    }
}
