/*
 * Validates an ArtifactResolve request given as a raw request string. It wraps SamlSoapValidator
 * in the artifact-resolve, issue-instant, service-provider, client, destination and
 * artifact-signature validators and runs the chain once. Unlike the other endpoint validators, it
 * requires a base URL and passes no option to its signature check. Failures are logged with the
 * validated message, and success is logged at trace level.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Logging;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation.Validators;

namespace Cydetra.Saml.Validation
{
    public class SamlArtifactResolveIdPRequestValidator : ISamlArtifactResolveIdPRequestValidator
    {        
        private readonly ISamlClientStore clientStore;
        private readonly IServiceProviderStore serviceProviderStore;
        private readonly ISamlTimeComparer timeComparer;
        private readonly ISamlSignatureValidationService signatureValidationService;
        private readonly ISamlEndpointService endpointService;
        private readonly SamlIdpOptions samlOptions;
        private readonly ILogger<ISamlArtifactResolveIdPRequestValidator> logger;

        public SamlArtifactResolveIdPRequestValidator(
            ISamlClientStore clientStore,
            IServiceProviderStore serviceProviderStore,
            ISamlTimeComparer timeComparer,
            ISamlSignatureValidationService signatureValidationService,
            ISamlEndpointService endpointService,
            SamlIdpOptions samlOptions,
            ILogger<ISamlArtifactResolveIdPRequestValidator> logger)
        {
            this.clientStore = clientStore ?? throw new ArgumentNullException(nameof(clientStore));
            this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException(nameof(serviceProviderStore));
            this.timeComparer = timeComparer ?? throw new ArgumentNullException(nameof(timeComparer));
            this.signatureValidationService = signatureValidationService ?? throw new ArgumentNullException(nameof(signatureValidationService));
            this.endpointService = endpointService ?? throw new ArgumentNullException(nameof(endpointService));
            this.samlOptions = samlOptions ?? throw new ArgumentNullException(nameof(samlOptions));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<SamlValidationResult> Validate(string request, string baseUrl)
        {
            // Both inputs are rejected with ArgumentNullException when null, empty or whitespace.
            // These checks run before the debug log, so a rejected call logs nothing.
            if (String.IsNullOrWhiteSpace(request))
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (String.IsNullOrWhiteSpace(baseUrl))
            {
                throw new ArgumentNullException(nameof(baseUrl));
            }

            logger.LogDebug("Starting SAML ArtifactResolve Request validation");

            // SamlArtifactMessageSignatureValidator takes no requirement flag.
            // SamlIdPDestinationValidator accepts a Saml2ArtifactResolutionRequest and compares
            // its Destination against the ars endpoint when one is present or required. It throws
            // if the validators it wraps have set no service provider.
            var result = await new SamlArtifactMessageSignatureValidator(signatureValidationService,
                new SamlIdPDestinationValidator(samlOptions,
                    new IdentityServerClientValidator(clientStore,
                        new ServiceProviderValidator(serviceProviderStore, endpointService, samlOptions,
                        new IssueInstantValidator(timeComparer, samlOptions.TimeComparisonTolerance, samlOptions.MessageTrustLength,
                            new SamlArtifactResolveRequestValidator(
                                new SamlSoapValidator(request, baseUrl)))))))
                .Validate();

            // The result object that is logged is the same one returned to the caller.
            if (result.IsError)
            {
                var log = new ValidatedSamlMessageLog(result.ValidatedMessage);
                logger.LogError($"{result.ErrorDescription}\n{log}");
            }
            else
            {
                logger.LogTrace("SAML ArtifactResolve Request validation successful");
            }

            return result;
        }
    }
}
