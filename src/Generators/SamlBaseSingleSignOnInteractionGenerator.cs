/*
 * Decides whether a SAML request must send the user to a login page before a response is issued.
 * ProcessInteraction checks three things in order: a ForceAuthn flag on sign-on requests, whether
 * the subject is authenticated, and the subclass's IsActiveUser verdict. The first check that
 * fails returns Login; if none fails, it returns None. This class never returns an error result
 * itself.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Models;
using Cydetra.Saml.Validation;
using System;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Cydetra.Saml.Generators
{
    public abstract class SamlBaseSingleSignOnInteractionGenerator : ISamlSingleSignOnInteractionGenerator
    {
        private readonly IHttpContextAccessor accessor;
        private readonly SamlIdpOptions samlOptions;
        private readonly ILogger<ISamlSingleSignOnInteractionGenerator> logger;

        /// <summary>
        /// Subclass hook that judges whether an authenticated subject may still use the given
        /// client; returning false forces a fresh login.
        /// </summary>
        protected abstract Task<bool> IsActiveUser(ClaimsPrincipal subject, SamlClient client);

        protected SamlBaseSingleSignOnInteractionGenerator(
            IHttpContextAccessor accessor,
            SamlIdpOptions samlOptions,
            ILogger<ISamlSingleSignOnInteractionGenerator> logger)
        {
            this.samlOptions = samlOptions ?? throw new ArgumentNullException(nameof(samlOptions));
            this.accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        
        public async Task<SamlInteractionResponse> ProcessInteraction(ValidatedSamlMessage request)
        {
            logger.LogTrace($"Starting SAML interaction generator");

            if (request == null) throw new ArgumentNullException(nameof(request));
            
            // Only an exact path match counts: the SamlEndpoint value passed through
            // EnsureLeadingSlash and EnsureTrailingSlash, followed by sso. ForceAuthn is therefore
            // ignored on any other endpoint, and on messages that are not a SamlRequest.
            if (accessor.HttpContext.Request.Path == ($"{samlOptions.SamlEndpoint.EnsureLeadingSlash().EnsureTrailingSlash()}sso"))
            {
                var message = request.Message as SamlRequest;
                if (message != null && message.ForceAuthentication)
                {
                    logger.LogInformation($"Showing login: ForceAuthn requested");
                    return SamlInteractionResponse.Login();
                }
            }

            // ForceAuthn is checked before this, so it forces a login even for a user who is
            // already authenticated.
            if (!request.Subject.IsAuthenticated())
            {
                logger.LogInformation("Showing login: User is not authenticated");
                return SamlInteractionResponse.Login();
            }

            if (!(await IsActiveUser(request.Subject, request.Client)))
            {
                logger.LogInformation("Showing login: User is not active");
                return SamlInteractionResponse.Login();
            }
            
            return SamlInteractionResponse.None();
        }
    }
}
