// Stand-in for the identity server that hosts the SAML plug-in: the logout that the host's logout
// page hands the plug-in, from the stored logout message.
using System.Collections.Generic;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;

namespace IdentityServerHost
{
    public class HostLogoutRequest : ISamlLogoutRequest
    {
        public HostLogoutRequest(SamlLogoutMessage message)
        {
            this.RequestingServiceProviderId = message?.RequestingServiceProviderId;
            this.ServiceProviderIds = message?.ServiceProviderIds ?? new List<string>();
            this.SubjectId = message?.SubjectId;
        }

        public string RequestingServiceProviderId { get; }

        public IEnumerable<string> ServiceProviderIds { get; }

        public string SubjectId { get; }

        // The host keeps no session id of its own beyond the cookie.
        public string SessionId => null;
    }
}
