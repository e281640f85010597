// Stand-in for the identity server that hosts the SAML plug-in: logout messages kept in memory for
// the few minutes a sign-out takes.
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;

namespace IdentityServerHost
{
    public class HostLogoutMessageStore : ISamlIdentityServerLogoutMessageStore
    {
        private readonly ISamlUserSessionService userSessionService;
        private readonly IMemoryCache cache;

        public HostLogoutMessageStore(ISamlUserSessionService userSessionService, IMemoryCache cache)
        {
            this.userSessionService = userSessionService ?? throw new ArgumentNullException(nameof(userSessionService));
            this.cache = cache ?? throw new ArgumentNullException(nameof(cache));
        }

        /// <summary>
        /// The client is null when the host itself starts the logout.
        /// </summary>
        public async Task<SamlLogoutMessageStoreResult> Store(SamlClient client, ClaimsPrincipal user)
        {
            // The session's service providers are read now, while the session still exists.
            var message = new SamlLogoutMessage
            {
                SubjectId = user.FindFirst("sub")?.Value,
                RequestingServiceProviderId = client?.ClientId,
                ServiceProviderIds = await this.userSessionService.GetServiceProviders()
            };
            var logoutId = Guid.NewGuid().ToString("N");
            this.cache.Set(Key(logoutId), message, TimeSpan.FromMinutes(10));
            return SamlLogoutMessageStoreResult.Success(logoutId);
        }

        public Task<SamlLogoutMessage> Get(string logoutId)
        {
            return Task.FromResult(logoutId == null ? null : this.cache.Get<SamlLogoutMessage>(Key(logoutId)));
        }

        private static string Key(string logoutId) => "logout:" + logoutId;
    }
}
