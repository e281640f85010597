// Stand-in for the identity server that hosts the SAML plug-in: a user is active while the
// configuration still lists them.
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Models;

namespace IdentityServerHost
{
    public class HostInteractionGenerator : SamlBaseSingleSignOnInteractionGenerator
    {
        private readonly HostUsers users;

        public HostInteractionGenerator(
            HostUsers users,
            IHttpContextAccessor accessor,
            SamlIdpOptions samlOptions,
            ILogger<ISamlSingleSignOnInteractionGenerator> logger)
            : base(accessor, samlOptions, logger)
        {
            this.users = users ?? throw new ArgumentNullException(nameof(users));
        }

        protected override Task<bool> IsActiveUser(ClaimsPrincipal subject, SamlClient client)
        {
            return Task.FromResult(this.users.FindBySubjectId(subject.FindFirst("sub")?.Value) != null);
        }
    }
}
