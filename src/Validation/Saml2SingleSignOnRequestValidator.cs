/*
 * Validates a SAML 2 authentication request arriving at the identity provider's single sign-on
 * endpoint. It composes decorator validators around the raw request parameters and runs the chain
 * once. SamlRequestValidator is innermost, and the core-parameter, authentication-request,
 * issue-instant, service-provider, client, destination and signature validators wrap one another
 * in that order. The result goes back unchanged, and failures are logged at error level with a
 * rendering of the validated message.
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
    public class Saml2SingleSignOnRequestValidator : ISaml2SingleSignOnRequestValidator
    {
        private readonly ISamlClientStore clientStore;
        private readonly IServiceProviderStore serviceProviderStore;
        private readonly ISamlTimeComparer timeComparer;
        private readonly ISamlSignatureValidationService signatureValidationService;
        private readonly ISamlEndpointService endpointService;
        private readonly SamlIdpOptions samlOptions;
        private readonly ILogger<Saml2SingleSignOnRequestValidator> logger;

        public Saml2SingleSignOnRequestValidator(
            ISamlClientStore clientStore,
            IServiceProviderStore serviceProviderStore, 
            ISamlTimeComparer timeComparer,
            ISamlSignatureValidationService signatureValidationService,
            ISamlEndpointService endpointService,
            SamlIdpOptions samlOptions,
            ILogger<Saml2SingleSignOnRequestValidator> logger)
        {
            this.clientStore = clientStore ?? throw new ArgumentNullException(nameof(clientStore));
            this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException(nameof(serviceProviderStore));
            this.timeComparer = timeComparer ?? throw new ArgumentNullException(nameof(timeComparer));
            this.signatureValidationService = signatureValidationService ?? throw new ArgumentNullException(nameof(signatureValidationService));
            this.endpointService = endpointService ?? throw new ArgumentNullException(nameof(endpointService));
            this.samlOptions = samlOptions ?? throw new ArgumentNullException(nameof(samlOptions));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<SamlValidationResult> Validate(NameValueCollection parameters, string bindingType, string rawUrl, string baseUrl, string issuerUri, System.Security.Claims.ClaimsPrincipal subject = null)
        {
            logger.LogDebug("Starting SAML 2 SSO request validation");

            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }
            
            // Whitespace-only values count as missing here too and are still reported as
            // ArgumentNullException. baseUrl and issuerUri are not checked.
            if (String.IsNullOrWhiteSpace(bindingType))
            {
                throw new ArgumentNullException(nameof(bindingType));
            }
            
            if (String.IsNullOrWhiteSpace(rawUrl))
            {
                throw new ArgumentNullException(nameof(rawUrl));
            }
            
            // Saml2AuthenticationRequestValidator sits inside the destination validator because it
            // stores the parsed AuthnRequest in Message, which the destination validator needs to
            // pick the sso suffix. The destination validator also throws when no service provider
            // has been set by the validators it wraps. WantAuthenticationRequestsSigned is the
            // only option passed to SignatureValidator.
            var result = await new SignatureValidator(samlOptions.WantAuthenticationRequestsSigned, signatureValidationService, 
                    new SamlIdPDestinationValidator(samlOptions,
                    new IdentityServerClientValidator(clientStore,
                    new ServiceProviderValidator(serviceProviderStore, endpointService, samlOptions,
                    new IssueInstantValidator(timeComparer, samlOptions.TimeComparisonTolerance, samlOptions.MessageTrustLength, 
                    new Saml2AuthenticationRequestValidator(
                        new CoreParameterValidator(
                            new SamlRequestValidator(parameters, bindingType, rawUrl, baseUrl, issuerUri, subject))))))))
                .Validate();
            
            // Errors come back as results rather than exceptions. Only the argument checks above,
            // and a ValidatorException from the destination check, propagate as throws.
            if (result.IsError)
            {
                var log = new ValidatedSamlMessageLog(result.ValidatedMessage);
                logger.LogError($"{result.ErrorDescription}\n{log}");
            }
            else
            {
                logger.LogTrace("SAML 2 SSO request validation successful");
            }

            return result;
        }
    }
}
