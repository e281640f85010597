/*
 * Checks that a request, response or artifact resolve message is addressed to this identity
 * provider's matching SAML endpoint, after the inner validator succeeds. The service provider must
 * already be on the validated message. The destination is checked whenever that provider requires
 * one or the message carries one.
 */
using System;
using System.Threading.Tasks;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Exceptions;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Validation.Validators
{
    internal class SamlIdpDestinationValidator : ValidatorDecorator
    {
        private readonly SamlIdpOptions options;

        public SamlIdpDestinationValidator(SamlIdpOptions options, IValidator validator)
            : base(validator)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public override async Task<SamlValidationResult> Validate()
        {
            var previousResult = await base.Validate();

            if (previousResult.IsError)
            {
                return previousResult;
            }

            var validatedMessage = previousResult.ValidatedMessage;

            // A missing service provider or an unknown message kind throws ValidatorException
            // rather than returning an invalid result.
            if (validatedMessage.ServiceProvider == null)
            {
                throw new ValidatorException("Invalid Service Provider");
            }

            string messageName;
            string invalidMessageType;
            if (validatedMessage.Message is SamlRequest)
            {
                messageName = "SAMLRequest";
                invalidMessageType = "Invalid SAML Request";
            }
            else if (validatedMessage.Message is SamlResponse)
            {
                messageName = "SAMLResponse";
                invalidMessageType = "Invalid SAML Response";
            }
            else if (validatedMessage.Message is SamlArtifactResolutionRequest)
            {
                messageName = "ArtifactResolve";
                invalidMessageType = "Invalid SAML ArtifactResolve Request";
            }
            else
            {
                throw new ValidatorException("Unsupported SAML message type");
            }

            // A destination that is present is still checked even when the provider does not
            // require one, so a wrong optional value fails.
            if (validatedMessage.ServiceProvider.RequireSamlMessageDestination ||
                validatedMessage.Message.Destination != null)
            {
                if (validatedMessage.Message.Destination == null)
                {
                    return Invalid(validatedMessage, invalidMessageType, $"Missing {messageName} Destination");
                }

                // The expected value is the root URL and the SAML endpoint, each passed through
                // EnsureTrailingSlash, followed by a suffix chosen by message type.
                var expectedDestination = $"{validatedMessage.RootUrl.EnsureTrailingSlash()}{options.SamlEndpoint.EnsureTrailingSlash()}";

                // AuthnRequest adds "sso", both logout types add "slo" and ArtifactResolve adds
                // "ars"; any other type adds nothing and is compared against the base alone.
                switch (validatedMessage.Message.Type)
                {
                    case "AuthnRequest":
                        expectedDestination += "sso";
                        break;
                    case "LogoutRequest":
                    case "LogoutResponse":
                        expectedDestination += "slo";
                        break;
                    case "ArtifactResolve":
                        expectedDestination += "ars";
                        break;
                }

                // The comparison is an exact ordinal match on the received text, so a difference
                // in case or an extra trailing slash makes it fail; the error detail quotes both
                // values.
                if (validatedMessage.Message.Destination.OriginalString != expectedDestination)
                {
                    return Invalid(validatedMessage, invalidMessageType, $"Invalid {messageName} Destination", $"Received message destination: '{validatedMessage.Message.Destination.OriginalString}'. Expected: '{expectedDestination}'");
                }
            }

            return new SamlValidationResult(validatedMessage);
        }
    }
}
