/*
 * Validates a single logout request sent to the identity provider. It wraps the raw request
 * parameters in a chain of decorator validators and runs that chain once. From the inside out,
 * SamlRequestValidator is wrapped by the core-parameter, logout-request, issue-instant,
 * service-provider, client, destination, name ID and signature validators. Failures are returned
 * rather than thrown and are logged with a rendering of the validated message; success is logged
 * at trace level.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Logging;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation.Validators;

namespace Cydetra.Saml.Validation
{
    public class Saml2SingleLogoutRequestValidator : ISaml2SingleLogoutRequestValidator
    {
        private readonly ISamlClientStore clientStore;
        private readonly IServiceProviderStore serviceProviderStore;
        private readonly ISamlTimeComparer timeComparer;
        private readonly ISamlSignatureValidationService signatureValidationService;
        private readonly ISamlEndpointService endpointService;
        private readonly SamlIdpOptions samlOptions;
        private readonly ILogger<ISaml2SingleLogoutRequestValidator> logger;
        /// <summary>
        /// The name ID and claims services are held only to build SamlIdPNameIdValidator, which
        /// reads the user's name ID and claims from the message subject.
        /// </summary>
        private readonly ISamlNameIdService nameIdService;
        private readonly ISamlClaimsService claimsService;

        public Saml2SingleLogoutRequestValidator(
            ISamlClientStore clientStore,
            IServiceProviderStore serviceProviderStore,
            ISamlTimeComparer timeComparer,
            ISamlSignatureValidationService signatureValidationService,
            SamlIdpOptions samlOptions,
            ISamlNameIdService nameIdService,
            ISamlClaimsService claimsService,
            ISamlEndpointService endpointService,
            ILogger<ISaml2SingleLogoutRequestValidator> logger)
        {
            this.clientStore = clientStore ?? throw new ArgumentNullException(nameof(clientStore));
            this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException(nameof(serviceProviderStore));
            this.timeComparer = timeComparer ?? throw new ArgumentNullException(nameof(timeComparer));
            this.signatureValidationService = signatureValidationService ?? throw new ArgumentNullException(nameof(signatureValidationService));
            this.samlOptions = samlOptions ?? throw new ArgumentNullException(nameof(samlOptions));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.nameIdService = nameIdService ?? throw new ArgumentNullException(nameof(nameIdService));
            this.claimsService = claimsService ?? throw new ArgumentNullException(nameof(claimsService));
            this.endpointService = endpointService ?? throw new ArgumentNullException(nameof(endpointService));
        }

        public async Task<SamlValidationResult> Validate(NameValueCollection parameters, string bindingType, string rawUrl, string baseUrl, string issuerUri, System.Security.Claims.ClaimsPrincipal subject = null)
        {
            logger.LogDebug("Starting SAML 2 SLO request validation");

            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            // A whitespace-only binding type or raw URL also raises ArgumentNullException.
            // baseUrl, issuerUri and subject pass through unchecked, and a null subject is
            // allowed.
            if (String.IsNullOrWhiteSpace(bindingType))
            {
                throw new ArgumentNullException(nameof(bindingType));
            }

            if (String.IsNullOrWhiteSpace(rawUrl))
            {
                throw new ArgumentNullException(nameof(rawUrl));
            }

            // RequireAuthenticatedUserForLogoutRequests goes to both the name ID and
            // logout-request validators, and TimeComparisonTolerance goes to both the
            // issue-instant and logout-request validators, so changing one option alters two
            // checks. SamlIdPDestinationValidator throws when the message has no service provider,
            // so the validators nested inside it must supply one.
            var result = await new SignatureValidator(samlOptions.RequireSignedLogoutRequests, signatureValidationService, 
                    new SamlIdPNameIdValidator(nameIdService, claimsService, samlOptions.RequireAuthenticatedUserForLogoutRequests, 
                    new SamlIdPDestinationValidator(samlOptions,
                    new IdentityServerClientValidator(clientStore, 
                    new ServiceProviderValidator(serviceProviderStore, endpointService, samlOptions, 
                    new IssueInstantValidator(timeComparer, samlOptions.TimeComparisonTolerance, samlOptions.MessageTrustLength,
                    new Saml2LogoutRequestValidator(timeComparer, samlOptions.TimeComparisonTolerance, samlOptions.RequireAuthenticatedUserForLogoutRequests, 
                    new CoreParameterValidator(new SamlRequestValidator(parameters, bindingType, rawUrl, baseUrl, issuerUri, subject)))))))))
                .Validate();
            
            // The error description is followed in the log by the formatted validated message, so
            // the log shows how far the message got.
            if (result.IsError)
            {
                var log = new ValidatedSamlMessageLog(result.ValidatedMessage);
                logger.LogError($"{result.ErrorDescription}\n{log}");
            }
            else
            {
                logger.LogTrace("SAML 2 SLO request validation successful");
            }

            return result;
        }
    }
}
