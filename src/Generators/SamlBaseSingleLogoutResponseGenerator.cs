/*
 * Produces the LogoutResponse model for a validated logout request by overriding CreateResponse of
 * BaseResponseGenerator; every dependency except the clock is passed straight to that base class.
 * The response is a plain model: it is neither serialised nor signed here.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.MessageSerialization.Interfaces;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Generators
{
    /// <summary>
    /// Answers a stored logout request with a successful LogoutResponse, once the user has been
    /// signed out.
    /// </summary>
    public class SamlBaseSingleLogoutResponseGenerator : BaseResponseGenerator, ISamlSingleLogoutResponseGenerator
    {
        /// <summary>
        /// Kept here because the base constructor is not given the clock; it stamps IssueInstant.
        /// </summary>
        private readonly IDateTimeService dateTimeService;

        public SamlBaseSingleLogoutResponseGenerator(
            ISamlBindingService bindingService,
            ISamlSigningService signingService,
            ISamlEncryptionService encryptionService,
            ISamlArtifactService artifactService,
            IDateTimeService dateTimeService,
            ISamlSigningCertificateStore signingCertificateStore,
            ISamlArtifactStore artifactStore,
            SamlOptions samlOptions,
            SamlCspOptions cspOptions,
            SigningOptions signingOptions,
            ILogger<ISamlResponseGenerator> logger,
            ISamlMessageXmlSerializer samlMessageXmlSerializer)
            : base(
                bindingService,
                signingService,
                encryptionService,
                artifactService,
                signingCertificateStore,
                artifactStore,
                samlOptions,
                cspOptions,
                signingOptions,
                logger,
                samlMessageXmlSerializer)
        {
            // Only the clock is null-checked in this constructor.
            this.dateTimeService = dateTimeService ?? throw new ArgumentNullException(nameof(dateTimeService));
        }

        /// <summary>
        /// request.ResponseDestination must be set, and its Location must be an absolute URI, or
        /// new Uri throws; InResponseTo copies the request's Id so the service provider can pair
        /// the answer with its request.
        /// </summary>
        protected override Task<SamlResponse> CreateResponse(ValidatedSamlMessage request, string issuerUri)
        {
            // Logout is over by the time the response is made, so it always reports success; it is
            // sent to the destination chosen when the request was validated.
            var response = new SamlResponse
            {
                Id = new Saml2Id(),
                Type = "LogoutResponse",
                InResponseTo = request.Message.Id,
                IssueInstant = dateTimeService.GetCurrentUtcDateTime().UtcDateTime.ToSamlDateTimeString(),
                Destination = new Uri(request.ResponseDestination.Location),
                Issuer = new EntityId(issuerUri),
                Status = new SamlResponseStatus("urn:oasis:names:tc:SAML:2.0:status:Success")
            };

            // Nothing here is awaited, so a completed task is returned instead of making the
            // method async.
            return Task.FromResult(response);
        }
    }
}
