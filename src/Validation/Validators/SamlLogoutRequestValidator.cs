/*
 * Runs the inner validator chain first and, only if it passed, checks the parsed message in a
 * fixed order: LogoutRequest type, NameID, NotOnOrAfter, then signed-in user. The first failed
 * check returns an error result that still carries the message. On success, the request's NameID
 * is stored as the requested subject.
 */
using System;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// Checks that the parsed message is a usable LogoutRequest: it names the principal, has not
    /// expired, and comes with a signed-in user when one is required.
    /// </summary>
    internal class SamlLogoutRequestValidator : ValidatorDecorator
    {
        private readonly ISamlTimeComparer timeComparer;
        /// <summary>
        /// Passed unchanged to the comparer's IsAfter, so its unit and its effect at zero are the
        /// comparer's.
        /// </summary>
        private readonly int timeComparisonTolerance;
        /// <summary>
        /// When false, a logout with no signed-in Subject still passes.
        /// </summary>
        private readonly bool requireAuthenticatedUser;

        public SamlLogoutRequestValidator(ISamlTimeComparer timeComparer, int timeComparisonTolerance, bool requireAuthenticatedUser, IValidator validator)
            : base(validator)
        {
            this.timeComparer = timeComparer ?? throw new ArgumentNullException(nameof(timeComparer));
            this.timeComparisonTolerance = timeComparisonTolerance;
            this.requireAuthenticatedUser = requireAuthenticatedUser;
        }

        public override async Task<SamlValidationResult> Validate()
        {
            // Awaiting the inner chain first means the checks below only see a message that the
            // inner steps already decoded and parsed.
            var previousResult = await base.Validate();

            if (previousResult.IsError)
            {
                return previousResult;
            }

            var validatedMessage = previousResult.ValidatedMessage;

            // The pattern also fails when Message is null, or when it is a SamlRequest whose Type
            // is any other string.
            if (!(validatedMessage.Message is SamlRequest logoutRequest) || logoutRequest.Type != "LogoutRequest")
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "Invalid request type");
            }

            // The null-conditional makes a missing NameId element fail the same way as a blank
            // value, so both null and "   " are rejected.
            if (string.IsNullOrWhiteSpace(logoutRequest.NameId?.Value))
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "LogoutRequest is missing NameID");
            }

            // NotOnOrAfter is optional, and without it there is no expiry check.
            if (logoutRequest.NotOnOrAfter != null)
            {
                // TryParseSamlTime assumes UTC when no offset is given and converts offsets to
                // UTC, so "2030-01-01T10:00:00+02:00" becomes 08:00 UTC.
                if (!TryParseSamlTime(logoutRequest.NotOnOrAfter, out var notOnOrAfter))
                {
                    return Invalid(validatedMessage, "Invalid SAML Request", "Invalid LogoutRequest NotOnOrAfter", $"Received NotOnOrAfter: '{logoutRequest.NotOnOrAfter}'");
                }

                // The time is read once, so the comparison and the error text report the same
                // instant.
                var now = DateTime.UtcNow;
                if (this.timeComparer.IsAfter(now, notOnOrAfter, this.timeComparisonTolerance))
                {
                    return Invalid(validatedMessage, "Invalid SAML Request", "LogoutRequest has expired", $"NotOnOrAfter: '{logoutRequest.NotOnOrAfter}'. Current time: '{now:o}'");
                }
            }

            // Subject is the principal the innermost step put on the message.
            if (this.requireAuthenticatedUser && validatedMessage.Subject == null)
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "LogoutRequest requires an authenticated user");
            }

            // The NameID the service provider holds becomes the requested subject, so the user's
            // NameID is generated in the same format when the two are compared.
            validatedMessage.RequestedSubject = new Saml2Subject(logoutRequest.NameId);

            return new SamlValidationResult(validatedMessage);
        }
    }
}
