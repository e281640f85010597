/*
 * Builds the SAML Response sent to a service provider after single sign-on. CreateResponse checks
 * the incoming request, reads the clock once and calls GenerateAssertion. GenerateAssertion loads
 * the user's claims once and passes the same list to GenerateSubject for the NameID and to
 * GenerateAttributeStatement for the attributes. That single instant anchors the response, the
 * authentication statement and the two-minute windows on the subject confirmation and conditions.
 * The finished response then goes through the injected custom generator, and its result is what
 * callers receive.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Exceptions;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.MessageSerialization.Interfaces;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Generators
{
    public class SamlSingleSignOnResponseGenerator :
        BaseResponseGenerator,
        ISamlSingleSignOnResponseGenerator
    {
        private readonly IDateTimeService dateTimeService;
        private readonly ISamlClaimsService claimsService;
        private readonly ISamlNameIdService nameIdService;
        private readonly SamlIdpOptions samlOptions;
        /// <summary>
        /// Receives the fully built response last; whatever it returns becomes the output of
        /// CreateResponse.
        /// </summary>
        private readonly ICustomSamlSingleSignOnGenerator customResponseGenerator;
        private readonly ISamlNameIdGenerator nameIdGenerator;

        /// <summary>
        /// Most services go straight to the base class, and samlOptions?.CspOptions lets that call
        /// evaluate even with a null samlOptions; the five other dependencies kept here are
        /// null-checked.
        /// </summary>
        public SamlSingleSignOnResponseGenerator(
            ISamlBindingService bindingService,
            IDateTimeService dateTimeService,
            ISamlSigningService signingService,
            ISamlEncryptionService encryptionService,
            ISamlArtifactService artifactService,
            ISamlSigningCertificateStore signingCertificateStore,
            ISamlArtifactStore artifactStore,
            SamlIdpOptions samlOptions,
            ICustomSamlSingleSignOnGenerator customResponseGenerator,
            ISamlNameIdService nameIdService,
            ISamlClaimsService claimsService,
            ISamlNameIdGenerator nameIdGenerator,
            SigningOptions signingOptions,
            ILogger<ISamlSingleSignOnResponseGenerator> logger,
            ISamlMessageXmlSerializer samlMessageXmlSerializer)
            : base(
                bindingService,
                signingService,
                encryptionService,
                artifactService,
                signingCertificateStore,
                artifactStore,
                samlOptions,
                samlOptions?.CspOptions,
                signingOptions,
                logger,
                samlMessageXmlSerializer)
        {
            this.dateTimeService = dateTimeService ?? throw new ArgumentNullException(nameof(dateTimeService));
            this.samlOptions = samlOptions;
            this.customResponseGenerator = customResponseGenerator ??
                                           throw new ArgumentNullException(nameof(customResponseGenerator));
            this.nameIdService = nameIdService ?? throw new ArgumentNullException(nameof(nameIdService));
            this.claimsService = claimsService ?? throw new ArgumentNullException(nameof(claimsService));
            this.nameIdGenerator = nameIdGenerator ?? throw new ArgumentNullException(nameof(nameIdGenerator));
        }

        protected override async Task<SamlResponse> CreateResponse(ValidatedSamlMessage request, string issuerUri)
        {
            // Read once so that IssueInstant and every time inside the assertion share exactly the
            // same value.
            var issueInstant = dateTimeService.GetCurrentUtcDateTime();

            // Only a SamlRequest carries the Id and NameIdPolicy used below; any other message
            // type is rejected before output is built.
            if (!(request.Message is SamlRequest samlRequest))
            {
                throw new ArgumentException("SAMLResponse generator received invalid SAMLRequest", nameof(request.Message));
            }

            // A null or blank Id means there is no request to answer; that is accepted only when
            // the service provider allows IdP-initiated SSO, and InResponseTo then carries that
            // same empty Id.
            if (samlRequest.Id == null || string.IsNullOrWhiteSpace(samlRequest.Id.Value))
            {
                //acceptable as an unsolicited IdP initiated SSO request
                if (!request.ServiceProvider.AllowIdpInitiatedSso)
                {
                    throw new SingleSignOnResponseGenerationException("Invalid Message Id");
                }
            }

            var samlResponse = new SamlResponse
            {
                Type = "Response",
                Issuer = new EntityId(issuerUri),
                IssueInstant = issueInstant.UtcDateTime.ToSamlDateTimeString(),
                Destination = new Uri(request.ResponseDestination.Location),
                InResponseTo = samlRequest.Id,
                Status = new SamlResponseStatus("urn:oasis:names:tc:SAML:2.0:status:Success")
            };

            samlResponse.Assertion = await GenerateAssertion(
                request,
                issuerUri,
                issueInstant.UtcDateTime);

            // The custom generator gets the built response and the validated request.
            return await customResponseGenerator.CreateResponse(samlResponse, request);
        }

        internal virtual async Task<Saml2Assertion> GenerateAssertion(
            ValidatedSamlMessage request,
            string issuerUri,
            DateTime issueInstant)
        {
            var assertion = new Saml2Assertion(new Saml2NameIdentifier(issuerUri));
            // Claims are fetched once per assertion and the same list feeds both the NameID and
            // the attribute statement.
            var claims = await claimsService.GetUserClaims(
                request.Subject,
                request.Client);

            assertion.Subject = await GenerateSubject(request, claims, issueInstant);

            // Conditions come back null when the SP entity ID does not parse as a URI, and the
            // assertion then keeps its default conditions.
            var conditions = GenerateAssertionConditions(request.ServiceProvider.EntityId, issueInstant);
            if (conditions != null)
            {
                assertion.Conditions = conditions;
            }

            assertion.Statements.Add(GenerateAttributeStatement(claims, request.ServiceProvider.ClaimsMapping));

            // The assertion's own Id is reused as the SessionIndex.
            assertion.Statements.Add(GenerateAuthenticationStatement(request.Subject, issueInstant, assertion.Id.Value));

            return assertion;
        }


        internal virtual async Task<Saml2Subject> GenerateSubject(
            ValidatedSamlMessage request,
            IList<Claim> claims,
            DateTime issueInstant)
        {
            if (!(request.Message is SamlRequest samlRequest))
            {
                throw new ArgumentException("SAMLResponse generator received invalid SAMLRequest", nameof(request.Message));
            }

            // A non-blank SP NameID format wins over the IdP default; the format requested in
            // NameIdPolicy is passed separately for the NameID generator to weigh against it.
            var defaultNameIdFormat = !string.IsNullOrWhiteSpace(request.ServiceProvider.NameIdentifierFormat) ?
                request.ServiceProvider.NameIdentifierFormat :
                samlOptions.DefaultNameIdentifierFormat;

            // The current user's identifier is looked up under the "sub" claim type; a null result
            // hands a null value to the NameID generator.
            var userNameId = await nameIdService.GetCurrentUser(request.Subject, "sub");
            var subject = await nameIdGenerator.GenerateNameId(
                userNameId?.Value,
                claims,
                defaultNameIdFormat,
                samlRequest.NameIdPolicy?.Format);

            // Bearer confirmation bound to the request Id and consumer URL; issued at 10:00:00 UTC
            // it is valid until 10:02:00 UTC, and NotBefore is set only when the option is
            // enabled.
            var subjectConfirmation = new Saml2SubjectConfirmation(new Uri("urn:oasis:names:tc:SAML:2.0:cm:bearer"))
            {
                SubjectConfirmationData = new Saml2SubjectConfirmationData
                {
                    InResponseTo = samlRequest.Id,
                    Recipient = new Uri(request.ResponseDestination.Location),
                    NotBefore = samlOptions.IncludeSubjectConfirmationDataNotBefore
                    ? issueInstant
                    : null,
                    NotOnOrAfter = issueInstant.AddMinutes(2)
                }
            };

            subject.SubjectConfirmations.Add(subjectConfirmation);

            return subject;
        }

        internal virtual Saml2AttributeStatement GenerateAttributeStatement(
            IList<Claim> claims,
            IDictionary<string, string> spClaimsMapping)
        {
            // A null or empty SP mapping falls back to the IdP default mapping; a non-empty SP
            // mapping replaces it entirely rather than merging with it.
            var claimsMapping = (spClaimsMapping == null ||
                                 !spClaimsMapping.Any()) ? samlOptions.DefaultClaimMapping : spClaimsMapping;

            var samlClaims = claimsService.MapToSamlClaims(claimsMapping, claims);

            var samlAttributes = new List<Saml2Attribute>();

            // Claims with the same mapped type merge into one multi-valued attribute in claim
            // order: role=admin then role=user gives one role attribute with values admin, user.
            // Names match case-sensitively.
            foreach (var claim in samlClaims)
            {
                var attribute = samlAttributes.FirstOrDefault(x => x.Name.Equals(claim.Type));
                if (attribute == null)
                {
                    samlAttributes.Add(new Saml2Attribute(claim.Type, claim.Value));
                }
                else
                {
                    attribute.Values.Add(claim.Value);
                }
            }

            return new Saml2AttributeStatement(samlAttributes);
        }

        internal virtual Saml2AuthenticationStatement GenerateAuthenticationStatement(
            ClaimsPrincipal subject,
            DateTime issueInstant,
            string sessionIndex)
        {
            var authenticationClass = "urn:oasis:names:tc:SAML:2.0:ac:classes:unspecified"; //Default to unspecified

            // Only claims typed exactly "amr" count; smartcard takes precedence over password when
            // both are present, and anything else leaves the class unspecified.
            var amrs = subject.Claims.Where(x => x.Type == "amr").Select(claim => claim.Value).ToList();
            if (amrs.Contains("sc"))
            {
                authenticationClass = "urn:oasis:names:tc:SAML:2.0:ac:classes:Smartcard";
            }
            else if (amrs.Contains("pwd"))
            {
                authenticationClass = "urn:oasis:names:tc:SAML:2.0:ac:classes:Password";
            }

            return new Saml2AuthenticationStatement(
                new Saml2AuthenticationContext(
                    new Uri(authenticationClass)))
            {
                AuthenticationInstant = issueInstant,
                SessionIndex = sessionIndex
            };
        }

        internal virtual Saml2Conditions GenerateAssertionConditions(string spEntityId, DateTime issueInstant)
        {
            Saml2Conditions conditions = null;

            // RelativeOrAbsolute accepts almost any non-null string, so a plain name such as
            // "my-sp" still yields conditions; a null entity ID fails and returns null.
            if (Uri.TryCreate(spEntityId, UriKind.RelativeOrAbsolute, out var spUri))
            {
                conditions = new Saml2Conditions
                {
                    NotBefore = issueInstant,
                    NotOnOrAfter = issueInstant.AddMinutes(2)
                };
                // OriginalString keeps the entity ID exactly as configured, without URI
                // normalization.
                var restriction = new Saml2AudienceRestriction(spUri.OriginalString);
                conditions.AudienceRestrictions.Add(restriction);
            }

            return conditions;
        }
    }
}
