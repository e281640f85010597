/*
 * Supplies the user's name identifier and claims to the shared name ID validation. Claims come
 * from the claims service for the message's subject and client. The name ID is produced by the
 * generator from the subject ID, those claims and the chosen formats.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.Validation.Validators
{
    internal class SamlIdpNameIdValidator : SamlBaseNameIdValidator
    {
        private readonly SamlIdpOptions options;
        
        private readonly ISamlClaimsService claimsService;

        private readonly ISamlNameIdGenerator nameIdGenerator;

        public SamlIdpNameIdValidator(SamlIdpOptions options, ISamlNameIdService nameIdService, ISamlClaimsService claimsService, ISamlNameIdGenerator nameIdGenerator, bool requireAuthenticatedUser, IValidator validator)
            : base(nameIdService, requireAuthenticatedUser, validator)
        {
            this.options = options;
            this.claimsService = claimsService ?? throw new System.ArgumentNullException(nameof(claimsService));
            this.nameIdGenerator = nameIdGenerator;
        }

        protected override async Task<Saml2NameIdentifier> GetUserNameId(ValidatedSamlMessage message)
        {
            // With no subject the result is null, and neither the claims service nor the generator
            // is called.
            if (message?.Subject == null)
            {
                return null;
            }
            
            var requestedNameIdFormat = message.RequestedSubject?.NameId?.Format?.AbsoluteUri;
            // The provider's own format takes precedence over the option default, and the
            // requested format, if any, is passed alongside it; ServiceProvider must already be
            // set on the message here.
            var defaultNameIdentifierFormat = message.ServiceProvider.NameIdentifierFormat ?? this.options.DefaultNameIdentifierFormat;
            var userSubject = message.Subject.GetSubjectId();
            var userClaims = await this.GetUserClaims(message);
            
            var generatedNameId = 
                await this.nameIdGenerator.GenerateNameId(userSubject, userClaims, defaultNameIdentifierFormat, requestedNameIdFormat);

            return generatedNameId.NameId;
        }

        protected override async Task<IList<Claim>> GetUserClaims(ValidatedSamlMessage message)
        {
            // Claims are fetched only when both subject and client are present; otherwise null is
            // returned, which GetUserNameId passes on to the generator.
            if (message?.Subject != null && message.Client != null)
            {
                return await this.claimsService.GetUserClaims(message.Subject, message.Client);
            }

            return null;
        }
    }
}
