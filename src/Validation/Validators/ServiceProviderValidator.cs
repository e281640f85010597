/*
 * Resolves the message issuer to a registered service provider and prepares it for later steps. It
 * fills in default claim mappings, picks the response endpoint for authentication and logout
 * requests, and then attaches the provider to the validated message. It runs only after the inner
 * validator succeeds and returns invalid results for an unknown issuer or an unresolvable
 * endpoint.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Exceptions;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;

namespace Cydetra.Saml.Validation.Validators
{
    internal class ServiceProviderValidator : ValidatorDecorator
    {
        private readonly SamlIdpOptions options;
        private readonly IServiceProviderStore serviceProviderStore;
        private readonly ISamlEndpointService endpointService;

        public ServiceProviderValidator(IServiceProviderStore serviceProviderStore, ISamlEndpointService endpointService, SamlIdpOptions options, IValidator validator)
            : base(validator)
        {
            this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException(nameof(serviceProviderStore));
            this.endpointService = endpointService ?? throw new ArgumentNullException(nameof(endpointService));
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public override async Task<SamlValidationResult> Validate()
        {
            var validationResult = await base.Validate();

            if (validationResult.IsError)
            {
                return validationResult;
            }

            var message = validationResult.ValidatedMessage;

            // This error type is used only when endpoint selection throws ArgumentException; the
            // other failures report "Invalid Service Provider", and an unknown message kind throws
            // instead.
            string validationErrorType;
            if (message.Message is SamlRequest)
            {
                validationErrorType = "Invalid SAML Request";
            }
            else if (message.Message is SamlResponse)
            {
                validationErrorType = "Invalid SAML Response";
            }
            else if (message.Message is SamlArtifactResolutionRequest)
            {
                validationErrorType = "Invalid SAML ArtifactResolve Request";
            }
            else
            {
                throw new ValidatorException("Unsupported SAML message type");
            }

            // Message.Issuer must be non-null here; a null result means no provider with that
            // entity ID is registered.
            var serviceProvider = await serviceProviderStore.FindServiceProviderByEntityId(message.Message.Issuer.Id);

            if (serviceProvider == null)
            {
                return Invalid(
                    message,
                    "Invalid Service Provider",
                    "Unrecognized SAML service provider - cannot find SP configuration",
                    "Message issued by '" + message.Message.Issuer.Id +
                    "'. No ServiceProvider with this EntityId has been registered");
            }

            // A null or empty mapping is replaced with the default mapping; this changes the
            // provider object the store returned, so with a store that hands out shared instances,
            // as the in-memory store does, the change lasts beyond this request.
            if (serviceProvider.ClaimsMapping == null || !serviceProvider.ClaimsMapping.Any())
            {
                serviceProvider.ClaimsMapping = this.options.DefaultClaimMapping;
            }
            
            if (message.Message.Type == "AuthnRequest")
            {
                var authRequest =
                    message.Message as SamlRequest
                    ?? throw new ValidatorException("Unsupported SAML message type");

                try
                {
                    // The ACS endpoint is chosen from the provider's registered services using the
                    // request's URL, binding and index, and the chosen endpoint becomes where the
                    // response is sent.
                    var acs = this.endpointService.GetAcsEndpoint(serviceProvider.AssertionConsumerServices,
                        authRequest.AssertionConsumerServiceUrl, authRequest.ProtocolBinding,
                        authRequest.AssertionConsumimgServiceIndex);

                    if (acs == null)
                    {
                        return Invalid(
                            message,
                            "Invalid Service Provider",
                            "Unable to determine correct ACS endpoint");
                    }

                    message.ResponseDestination = acs;
                }
                catch (ArgumentException ex)
                {
                    // Argument errors from endpoint selection become invalid results instead of
                    // propagating.
                    return Invalid(message, validationErrorType, ex.Message);
                }
            }
            else if (message.Message.Type == "LogoutRequest")
            {
                // Logout requests get their response destination from the provider's single logout
                // services; other message types leave it unset.
                var slo = this.endpointService.GetSloEndpoint(serviceProvider.SingleLogoutServices);

                if (slo == null)
                {
                    return Invalid(
                        message,
                        "Invalid Service Provider",
                        "Unable to determine correct SLO endpoint");
                }

                message.ResponseDestination = slo;
            }

            // The provider is attached only after every check has passed, so a failed result never
            // carries it.
            message.ServiceProvider = serviceProvider;

            return new SamlValidationResult(message);
        }
    }
}
