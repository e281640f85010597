// Stand-in for the identity server that hosts the SAML plug-in: iterative logout reaches only the
// session's parties that are SAML service providers.
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;

namespace IdentityServerHost
{
    public class HostIterativeSloService(
        ISamlPathConfiguration pathConfiguration,
        ISamlEndpointService endpointService,
        ISamlSloRequestGenerator requestGenerator,
        ISamlPersistedGrantService persistedGrantService,
        ISamlIdentityServerLogoutMessageStore logoutMessageStore,
        IServiceProviderStore serviceProviderStore,
        ILogger<ISamlIterativeSloService> logger)
        : SamlBaseIterativeSloService(pathConfiguration, endpointService, requestGenerator, persistedGrantService,
            logoutMessageStore, serviceProviderStore, logger)
    {
        public override async Task RemoveNonSamlServiceProviders(SamlIterativeSloData request)
        {
            foreach (var id in request.ServiceProviderIds.ToList())
            {
                if (await serviceProviderStore.FindServiceProviderByEntityId(id) == null)
                {
                    request.ServiceProviderIds.Remove(id);
                }
            }
        }
    }
}
