using System;
using System.Linq;
using System.Threading.Tasks;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// Checks the enveloped signature of an ArtifactResolve or ArtifactResponse received over SOAP
    /// against the service provider's certificates. It runs after the service provider is known.
    /// </summary>
    internal class SamlArtifactMessageSignatureValidator : ValidatorDecorator
    {
        private readonly ISamlSignatureValidationService signatureValidationService;
        private readonly bool requireSignature;

        public SamlArtifactMessageSignatureValidator(ISamlSignatureValidationService signatureValidationService, bool requireSignature, IValidator validator)
            : base(validator)
        {
            this.signatureValidationService = signatureValidationService ?? throw new ArgumentNullException(nameof(signatureValidationService));
            this.requireSignature = requireSignature;
        }

        public override async Task<SamlValidationResult> Validate()
        {
            var previousResult = await base.Validate();

            if (previousResult.IsError)
            {
                return previousResult;
            }

            var validatedMessage = previousResult.ValidatedMessage;

            var error = InvalidMessageError(validatedMessage.Message);
            var certificates = validatedMessage.ServiceProvider.SigningCertificates;

            // The signed element is the artifact message itself, not the message an
            // ArtifactResponse carries: that one is checked when it is validated in turn.
            var messageElement = SamlMessage.LoadXml(validatedMessage.DecodedRawSamlMessage).DocumentElement;

            if (!HasEnvelopedSignature(messageElement))
            {
                return this.requireSignature
                    ? Invalid(validatedMessage, error, "Missing signature", "A signed message is required")
                    : new SamlValidationResult(validatedMessage);
            }

            if (!this.signatureValidationService.IsValidXmlSignature(messageElement, certificates))
            {
                return Invalid(validatedMessage, error, "Invalid signature",
                    $"Checked against {certificates.Count()} signing certificate(s) of service provider '{validatedMessage.ServiceProvider.EntityId}'");
            }

            return new SamlValidationResult(validatedMessage);
        }
    }
}
