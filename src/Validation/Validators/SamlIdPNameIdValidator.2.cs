/*
 * Supplies the identity-provider side of name ID validation by reading the current user's name ID
 * and claims from the message Subject through the name ID and claims services. Both are used by
 * SamlBaseNameIdValidator, which also receives the name ID service and the authenticated-user
 * flag.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.Validation.Validators
{
    internal class SamlIdPNameIdValidator : SamlBaseNameIdValidator
    {
        private readonly ISamlNameIdService nameIdService;
        private readonly ISamlClaimsService claimsService;

        public SamlIdPNameIdValidator(
            ISamlNameIdService nameIdService,
            ISamlClaimsService claimsService,
            bool requireAuthenticatedUser,
            IValidator validator)
            : base(nameIdService, requireAuthenticatedUser, validator)
        {
            this.nameIdService = nameIdService ?? throw new ArgumentNullException(nameof(nameIdService));
            this.claimsService = claimsService ?? throw new ArgumentNullException(nameof(claimsService));
        }

        protected override async Task<Saml2NameIdentifier> GetCurrentUser(ValidatedSamlMessage message)
        {
            if (message?.Subject != null)
            {
                // Passes "sub" along with the subject to the name ID service; a missing message or
                // subject yields null.
                return await nameIdService.GetCurrentUser(message.Subject, "sub");
            }

            return null;
        }

        protected override async Task<System.Collections.Generic.IList<Claim>> GetUserClaims(ValidatedSamlMessage message)
        {
            // Claims need both a subject and a resolved client. If either is missing, null is
            // returned rather than an empty list.
            if(message?.Subject != null && message.Client != null)
            {
                return await claimsService.GetUserClaims(message.Subject, message.Client);
            }

            return null;
        }
    }
}
