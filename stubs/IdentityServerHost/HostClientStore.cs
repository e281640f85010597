// Stand-in for the identity server that hosts the SAML plug-in: its clients, from appsettings.json.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cydetra.Saml.Models;
using Cydetra.Saml.Stores;

namespace IdentityServerHost
{
    public class HostClientStore : ISamlClientStore
    {
        private readonly IEnumerable<SamlClient> clients;

        public HostClientStore(IEnumerable<SamlClient> clients)
        {
            this.clients = clients ?? new List<SamlClient>();
        }

        public Task<SamlClient> FindClientById(string clientId)
        {
            return Task.FromResult(this.clients.FirstOrDefault(x => x.ClientId == clientId));
        }
    }
}
