/*
 * Validates a logout response received by the identity provider. It builds a chain of decorator
 * validators around the raw request parameters and runs that chain once. SamlRequestValidator sits
 * at the centre and is wrapped in turn by the core-parameter, logout-response, issue-instant,
 * service-provider, client, destination and signature validators. The result is returned as is.
 * Failures are logged at error level with a ValidatedSamlMessageLog rendering of the message, and
 * successes at trace level.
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
    public class Saml2SingleLogoutIdpResponseValidator : ISaml2SingleLogoutIdpResponseValidator
    {
        private readonly ISamlClientStore clientStore;
        private readonly IServiceProviderStore serviceProviderStore;
        private readonly ISamlTimeComparer timeComparer;
        private readonly ISamlSignatureValidationService signatureValidationService;
        private readonly ISamlEndpointService endpointService;
        private readonly SamlIdpOptions samlOptions;
        private readonly ILogger<ISaml2SingleLogoutIdpResponseValidator> logger;

        public Saml2SingleLogoutIdpResponseValidator(
            ISamlClientStore clientStore,
            IServiceProviderStore serviceProviderStore,
            ISamlTimeComparer timeComparer,
            ISamlSignatureValidationService signatureValidationService,
            ISamlEndpointService endpointService,
            SamlIdpOptions samlOptions,
            ILogger<ISaml2SingleLogoutIdpResponseValidator> logger)
        {
            this.clientStore = clientStore ?? throw new ArgumentNullException(nameof(clientStore));
            this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException(nameof(serviceProviderStore));
            this.timeComparer = timeComparer ?? throw new ArgumentNullException(nameof(timeComparer));
            this.signatureValidationService = signatureValidationService ?? throw new ArgumentNullException(nameof(signatureValidationService));
            this.samlOptions = samlOptions ?? throw new ArgumentNullException(nameof(samlOptions));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.endpointService = endpointService ?? throw new ArgumentNullException(nameof(endpointService));
        }

        public async Task<SamlValidationResult> Validate(NameValueCollection parameters, string bindingType, string rawUrl, string baseUrl, string issuerUri, System.Security.Claims.ClaimsPrincipal subject = null)
        {
            // The debug entry is written before the argument checks, so it appears even for calls
            // that then throw.
            logger.LogDebug("Starting SAML 2 IDP-Initiated SLO response validation");

            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            // A whitespace-only binding type or raw URL counts as missing and also raises
            // ArgumentNullException. baseUrl, issuerUri and subject are not checked here and go
            // straight to SamlRequestValidator.
            if (String.IsNullOrWhiteSpace(bindingType))
            {
                throw new ArgumentNullException(nameof(bindingType));
            }

            if (String.IsNullOrWhiteSpace(rawUrl))
            {
                throw new ArgumentNullException(nameof(rawUrl));
            }

            // The nesting order matters. SamlIdPDestinationValidator throws a ValidatorException,
            // rather than returning an error, when the message has no service provider, so the
            // validators nested inside it must already have set one. RequireSignedLogoutResponses
            // is the only option given to SignatureValidator.
            var result = await new SignatureValidator(samlOptions.RequireSignedLogoutResponses, signatureValidationService,
                    new SamlIdPDestinationValidator(samlOptions,
                    new IdentityServerClientValidator(clientStore,
                    new ServiceProviderValidator(serviceProviderStore, endpointService, samlOptions, 
                    new IssueInstantValidator(timeComparer, samlOptions.TimeComparisonTolerance, samlOptions.MessageTrustLength, 
                    new Saml2LogoutResponseValidator(new CoreParameterValidator(new SamlRequestValidator(parameters, bindingType, rawUrl, baseUrl, issuerUri, subject))))))))
                .Validate();
            
            // Error results keep their ValidatedMessage, which is rendered into the log line after
            // the error description.
            if (result.IsError)
            {
                var log = new ValidatedSamlMessageLog(result.ValidatedMessage);
                logger.LogError($"{result.ErrorDescription}\n{log}");
            }
            else
            {
                logger.LogTrace("SAML 2 IDP-Initiated SLO response validation successful");
            }

            return result;
        }
    }
}
