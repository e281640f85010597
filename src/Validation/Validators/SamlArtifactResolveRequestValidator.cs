using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// Checks that the SOAP body held an ArtifactResolve with what the steps outside need: ID,
    /// issuer and the artifact to resolve.
    /// </summary>
    internal class SamlArtifactResolveRequestValidator : ValidatorDecorator
    {
        private const string Error = "Invalid SAML ArtifactResolve Request";

        public SamlArtifactResolveRequestValidator(IValidator validator)
            : base(validator)
        {
        }

        public override async Task<SamlValidationResult> Validate()
        {
            var previousResult = await base.Validate();

            if (previousResult.IsError)
            {
                return previousResult;
            }

            var validatedMessage = previousResult.ValidatedMessage;

            if (!(validatedMessage.Message is SamlArtifactResolutionRequest artifactResolve))
            {
                return Invalid(validatedMessage, Error, "Invalid request type");
            }

            // This chain has no core parameter step, and the answer refers to the ID.
            if (string.IsNullOrWhiteSpace(artifactResolve.Id?.Value))
            {
                return Invalid(validatedMessage, Error, "ArtifactResolve is missing ID");
            }

            // The service provider step looks the issuer up.
            if (string.IsNullOrWhiteSpace(artifactResolve.Issuer?.Id))
            {
                return Invalid(validatedMessage, Error, "ArtifactResolve is missing issuer");
            }

            if (string.IsNullOrWhiteSpace(artifactResolve.Artifact))
            {
                return Invalid(validatedMessage, Error, "ArtifactResolve is missing Artifact");
            }

            return new SamlValidationResult(validatedMessage);
        }
    }
}
