/*
 * Decorator that, after the wrapped validator succeeds, checks the Destination of a request,
 * response or ArtifactResolve message against the identity provider's own endpoint. The expected
 * URL is built from the message's base URL, the configured SAML endpoint and a suffix chosen by
 * message type.
 */
using System;
using System.Threading.Tasks;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Exceptions;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Validation.Validators
{
    internal class SamlIdPDestinationValidator : ValidatorDecorator
    {
        private readonly SamlIdpOptions options;

        public SamlIdPDestinationValidator(SamlIdpOptions options, IValidator validator)
            : base(validator)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public override async Task<SamlValidationResult> Validate()
        {
            var result = await base.Validate();

            if (result.IsError)
            {
                return result;
            }

            var validatedMessage = result.ValidatedMessage;
            // A missing service provider or an unsupported message class throws ValidatorException
            // instead of returning an invalid result.
            if (validatedMessage.ServiceProvider == null)
            {
                throw new ValidatorException("Invalid Service Provider");
            }

            string msgType;
            string hint;

            if (validatedMessage.Message is Saml2Request)
            {
                msgType = "SAMLRequest";
                hint = "Invalid SAML Request";
            }
            else if (validatedMessage.Message is Saml2Response)
            {
                msgType = "SAMLResponse";
                hint = "Invalid SAML Response";
            }
            else if (validatedMessage.Message is Saml2ArtifactResolutionRequest)
            {
                msgType = "ArtifactResolve";
                hint = "Invalid SAML ArtifactResolve Request";
            }
            else
            {
                throw new ValidatorException("Unsupported SAML message type");
            }

            // The check runs when the service provider requires a destination or when the message
            // carries one anyway, so a supplied but wrong destination is always rejected.
            if (validatedMessage.ServiceProvider.RequireSamlMessageDestination || validatedMessage.Message.Destination != null)
            {
                if (validatedMessage.Message.Destination == null)
                {
                    return Invalid(validatedMessage, hint, $"Missing {msgType} Destination");
                }

                // The suffix is appended after EnsureTrailingSlash is applied to both parts. A
                // message type outside the switch gets no suffix, and the comparison with
                // Destination.OriginalString is an exact, case-sensitive string match.
                var expectedDestination = validatedMessage.BaseUrl.EnsureTrailingSlash() + options.SamlEndpoint.EnsureTrailingSlash();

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

                if (validatedMessage.Message.Destination.OriginalString != expectedDestination)
                {
                    return Invalid(validatedMessage, hint, $"Invalid {msgType} Destination");
                }
            }

            return new SamlValidationResult(validatedMessage);
        }
    }
}
