using System;

namespace Cydetra.Saml.Validation
{
    /// <summary>
    /// Outcome of a validation: the validated message, and an error when the message was rejected.
    /// </summary>
    public class SamlValidationResult
    {
        /// <summary>
        /// A successful validation.
        /// </summary>
        public SamlValidationResult(ValidatedSamlMessage validatedMessage)
        {
            this.ValidatedMessage = validatedMessage ?? throw new ArgumentNullException(nameof(validatedMessage));
        }

        /// <summary>
        /// A failed validation. The message is kept, however far it got, so the failure can be
        /// logged with it.
        /// </summary>
        public SamlValidationResult(ValidatedSamlMessage validatedMessage, string error, string errorDescription, string debugDetails = null)
        {
            this.ValidatedMessage = validatedMessage;
            this.Error = error;
            this.ErrorDescription = errorDescription;
            this.DebugDetails = debugDetails;
        }

        public ValidatedSamlMessage ValidatedMessage { get; }

        public bool IsError => !string.IsNullOrWhiteSpace(this.Error);

        public string Error { get; }

        public string ErrorDescription { get; }

        /// <summary>
        /// Details for the debug log only, such as received and expected values.
        /// </summary>
        public string DebugDetails { get; }
    }
}
