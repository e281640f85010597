/*
 * Checks the answer to an ArtifactResolve this provider sent: the message must be an
 * ArtifactResponse with an issuer, its InResponseTo must equal the expected request ID, and its
 * status must be success. The expected ID is fixed when the validator is made. The message the
 * ArtifactResponse carries is not examined here.
 */
using System;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// Checks that the SOAP body held a successful ArtifactResponse answering the ArtifactResolve
    /// this provider sent.
    /// </summary>
    internal class SamlArtifactResponseValidator : ValidatorDecorator
    {
        private const string Error = "Invalid SAML ArtifactResponse";

        /// <summary>
        /// ID of the ArtifactResolve that was sent, used to tie the response to it.
        /// </summary>
        private readonly Saml2Id artifactRequestId;

        public SamlArtifactResponseValidator(Saml2Id artifactRequestId, IValidator validator)
            : base(validator)
        {
            this.artifactRequestId = artifactRequestId ?? throw new ArgumentNullException(nameof(artifactRequestId));
        }

        public override async Task<SamlValidationResult> Validate()
        {
            var previousResult = await base.Validate();

            if (previousResult.IsError)
            {
                return previousResult;
            }

            var validatedMessage = previousResult.ValidatedMessage;

            if (!(validatedMessage.Message is SamlArtifactResponse artifactResponse))
            {
                return Invalid(validatedMessage, Error, "Invalid response type");
            }

            // The service provider step looks the issuer up.
            if (string.IsNullOrWhiteSpace(artifactResponse.Issuer?.Id))
            {
                return Invalid(validatedMessage, Error, "ArtifactResponse is missing issuer");
            }

            // This compares ordinal strings, so a response without InResponseTo gives null and is
            // rejected as unrelated.
            if (artifactResponse.InResponseTo?.Value != this.artifactRequestId.Value)
            {
                return Invalid(validatedMessage, Error, "ArtifactResponse does not answer the ArtifactResolve request",
                    $"Received InResponseTo: '{artifactResponse.InResponseTo?.Value}'. Expected: '{this.artifactRequestId.Value}'");
            }

            // The status is checked only once the response is known to belong to this request. A
            // mismatched response is therefore reported as unrelated even if it also carries an
            // error status.
            if (!artifactResponse.Status.IsSuccess)
            {
                return Invalid(validatedMessage, Error, "ArtifactResponse status is not success",
                    $"Received status: '{artifactResponse.Status.StatusCode}' {artifactResponse.Status.StatusMessage}");
            }

            return new SamlValidationResult(validatedMessage);
        }
    }
}
