using System;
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

            // The signed element is the artifact message itself, not the message an
            // ArtifactResponse carries: that one is checked when it is validated in turn.
            var messageElement = SamlMessage.LoadXml(validatedMessage.DecodedRawSamlMessage).DocumentElement;

            return SignatureResult(validatedMessage, this.requireSignature, HasEnvelopedSignature(messageElement),
                () => this.signatureValidationService.IsValidXmlSignature(messageElement, validatedMessage.ServiceProvider.SigningCertificates));
        }
    }
}
