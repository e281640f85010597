using System;
using System.Threading.Tasks;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// Checks the signature of a message received by the redirect, POST or artifact binding
    /// against the service provider's certificates. It runs after the service provider is known.
    /// </summary>
    internal class SignatureValidator : ValidatorDecorator
    {
        private const string RedirectBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";

        private readonly bool requireSignature;
        private readonly ISamlSignatureValidationService signatureValidationService;

        public SignatureValidator(bool requireSignature, ISamlSignatureValidationService signatureValidationService, IValidator validator)
            : base(validator)
        {
            this.requireSignature = requireSignature;
            this.signatureValidationService = signatureValidationService ?? throw new ArgumentNullException(nameof(signatureValidationService));
        }

        public override async Task<SamlValidationResult> Validate()
        {
            var previousResult = await base.Validate();

            if (previousResult.IsError)
            {
                return previousResult;
            }

            var validatedMessage = previousResult.ValidatedMessage;

            var certificates = validatedMessage.ServiceProvider.SigningCertificates;

            if (validatedMessage.BindingType == RedirectBinding)
            {
                // The redirect binding signs the query string; a signature inside the deflated
                // XML is not part of it.
                var messageParameter = validatedMessage.Message is SamlResponse ? "SAMLResponse" : "SAMLRequest";
                return SignatureResult(validatedMessage, this.requireSignature, !string.IsNullOrWhiteSpace(validatedMessage.Signature),
                    () => this.signatureValidationService.IsValidRedirectBindingSignature(validatedMessage.RawUrl, messageParameter, certificates));
            }

            // POST and artifact: the enveloped signature of the message element, which for the
            // artifact binding is the message inside the ArtifactResponse.
            var messageElement = GetSamlMessageElement(validatedMessage.DecodedRawSamlMessage);
            return SignatureResult(validatedMessage, this.requireSignature, HasEnvelopedSignature(messageElement),
                () => this.signatureValidationService.IsValidXmlSignature(messageElement, certificates));
        }
    }
}
