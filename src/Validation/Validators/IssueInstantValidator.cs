/*
 * Rejects a message whose IssueInstant cannot be parsed, lies beyond the tolerance in the future,
 * or is older than the trust length plus the tolerance. It calls the rest of the chain first and
 * relies on an earlier step having set Message. An accepted message is passed on unchanged, and a
 * failed one keeps the partly filled message with the received and current times in DebugDetails.
 */
using System;
using System.Threading.Tasks;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// Rejects a message issued in the future or longer ago than it may be trusted, allowing the
    /// configured clock skew either way.
    /// </summary>
    internal class IssueInstantValidator : ValidatorDecorator
    {
        private readonly ISamlTimeComparer timeComparer;
        /// <summary>
        /// Seconds of clock skew allowed on each side, handed to the comparer for both checks.
        /// </summary>
        private readonly int timeComparisonTolerance;
        private readonly TimeSpan messageTrustLength;

        public IssueInstantValidator(ISamlTimeComparer timeComparer, int timeComparisonTolerance, TimeSpan messageTrustLength, IValidator validator)
            : base(validator)
        {
            this.timeComparer = timeComparer ?? throw new ArgumentNullException(nameof(timeComparer));
            this.timeComparisonTolerance = timeComparisonTolerance;
            this.messageTrustLength = messageTrustLength;
        }

        public override async Task<SamlValidationResult> Validate()
        {
            var previousResult = await base.Validate();

            if (previousResult.IsError)
            {
                return previousResult;
            }

            var validatedMessage = previousResult.ValidatedMessage;
            var message = validatedMessage.Message;
            var error = InvalidMessageError(message);

            if (!TryParseSamlTime(message.IssueInstant, out var issueInstant))
            {
                return Invalid(validatedMessage, error, "Invalid IssueInstant", $"Received IssueInstant: '{message.IssueInstant}'");
            }

            var now = DateTime.UtcNow;

            // With SamlTimeComparer and a tolerance of 60, this rejects an IssueInstant later than
            // now plus 60 seconds.
            if (this.timeComparer.IsAfter(issueInstant, now, this.timeComparisonTolerance))
            {
                return Invalid(validatedMessage, error, "IssueInstant is in the future", $"Received IssueInstant: '{message.IssueInstant}'. Current time: '{now:o}'");
            }

            // The tolerance is applied again at the old end. With a trust length of 5 minutes and
            // a tolerance of 60, the accepted window runs from 6 minutes before now to 1 minute
            // after it.
            if (this.timeComparer.IsBefore(issueInstant, now - this.messageTrustLength, this.timeComparisonTolerance))
            {
                return Invalid(validatedMessage, error, "Message has expired", $"Received IssueInstant: '{message.IssueInstant}'. Messages are trusted for {this.messageTrustLength} after issue; current time: '{now:o}'");
            }

            return new SamlValidationResult(validatedMessage);
        }
    }
}
