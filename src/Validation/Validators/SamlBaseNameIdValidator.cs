using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// When an authenticated user is required, checks that a LogoutRequest names the signed-in
    /// user, so a service provider cannot end another user's session. Subclasses say how the
    /// user's NameID is made.
    /// </summary>
    internal abstract class SamlBaseNameIdValidator : ValidatorDecorator
    {
        private readonly bool requireAuthenticatedUser;

        /// <summary>
        /// nameIdService is what the subclass passes; it makes the user's NameID itself, so the
        /// service is not kept.
        /// </summary>
        protected SamlBaseNameIdValidator(ISamlNameIdService nameIdService, bool requireAuthenticatedUser, IValidator validator)
            : base(validator)
        {
            this.requireAuthenticatedUser = requireAuthenticatedUser;
        }

        public override async Task<SamlValidationResult> Validate()
        {
            var previousResult = await base.Validate();

            if (previousResult.IsError)
            {
                return previousResult;
            }

            var validatedMessage = previousResult.ValidatedMessage;

            // Only a LogoutRequest names a principal, and without the option any session may be
            // ended by it.
            if (!this.requireAuthenticatedUser
                || !(validatedMessage.Message is SamlRequest logoutRequest)
                || logoutRequest.Type != "LogoutRequest")
            {
                return new SamlValidationResult(validatedMessage);
            }

            var userNameId = await this.GetUserNameId(validatedMessage);
            if (userNameId == null)
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "LogoutRequest requires an authenticated user");
            }

            if (!string.Equals(logoutRequest.NameId?.Value, userNameId.Value, StringComparison.Ordinal))
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "LogoutRequest NameID does not match the current user",
                    $"Received NameID: '{logoutRequest.NameId?.Value}'. Current user's NameID: '{userNameId.Value}'");
            }

            return new SamlValidationResult(validatedMessage);
        }

        /// <summary>
        /// The signed-in user's NameID for this service provider; null when no user is signed in.
        /// </summary>
        protected abstract Task<Saml2NameIdentifier> GetUserNameId(ValidatedSamlMessage message);

        /// <summary>
        /// The signed-in user's claims, from which a NameID such as an email address is taken.
        /// </summary>
        protected abstract Task<IList<Claim>> GetUserClaims(ValidatedSamlMessage message);
    }
}
