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
    /// Answers an ArtifactResolve request with the message stored under its artifact, in a signed
    /// ArtifactResponse sent back in a SOAP 1.1 envelope.
    /// </summary>
    public class SamlBaseArtifactResponseGenerator : ISamlArtifactResponseGenerator
    {
        private readonly ISamlSigningService signingService;
        private readonly IDateTimeService dateTimeService;
        private readonly ISamlTimeComparer timeComparer;
        private readonly ISamlSigningCertificateStore signingCertificateStore;
        private readonly ISamlArtifactStore artifactStore;
        private readonly SamlOptions samlOptions;
        private readonly SigningOptions signingOptions;
        private readonly ILogger<ISamlArtifactResponseGenerator> logger;
        private readonly ISamlMessageXmlSerializer samlMessageXmlSerializer;

        /// <summary>
        /// The binding and encryption services are taken with the other generators' dependencies
        /// but not used: SOAP is written here, and a stored message is already encrypted.
        /// </summary>
        public SamlBaseArtifactResponseGenerator(
            ISamlBindingService bindingService,
            ISamlSigningService signingService,
            ISamlEncryptionService encryptionService,
            IDateTimeService dateTimeService,
            ISamlTimeComparer timeComparer,
            ISamlSigningCertificateStore signingCertificateStore,
            ISamlArtifactStore artifactStore,
            SamlOptions samlOptions,
            SigningOptions signingOptions,
            ILogger<ISamlArtifactResponseGenerator> logger,
            ISamlMessageXmlSerializer samlMessageXmlSerializer)
        {
            this.signingService = signingService ?? throw new ArgumentNullException(nameof(signingService));
            this.dateTimeService = dateTimeService ?? throw new ArgumentNullException(nameof(dateTimeService));
            this.timeComparer = timeComparer ?? throw new ArgumentNullException(nameof(timeComparer));
            this.signingCertificateStore = signingCertificateStore ?? throw new ArgumentNullException(nameof(signingCertificateStore));
            this.artifactStore = artifactStore ?? throw new ArgumentNullException(nameof(artifactStore));
            this.samlOptions = samlOptions ?? throw new ArgumentNullException(nameof(samlOptions));
            this.signingOptions = signingOptions ?? throw new ArgumentNullException(nameof(signingOptions));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.samlMessageXmlSerializer = samlMessageXmlSerializer ?? throw new ArgumentNullException(nameof(samlMessageXmlSerializer));
        }

        public async Task<GeneratedSoapMessage> CreateSoapBindingResponse(ValidatedSamlMessage request, string issuerUri)
        {
            // The artifact resolve validator has made the message an ArtifactResolve.
            var resolveRequest = (SamlArtifactResolutionRequest)request.Message;
            var now = dateTimeService.GetCurrentUtcDateTime().UtcDateTime;

            // An artifact resolves once only: it is removed on its first resolution, whatever the
            // outcome, so a replayed or intercepted artifact finds nothing.
            var artifactData = await artifactStore.Get(resolveRequest.Artifact);
            if (artifactData != null)
            {
                await artifactStore.Remove(resolveRequest.Artifact);
            }

            var resolved = IsResolvable(artifactData, resolveRequest, now);

            var response = new SamlArtifactResponse
            {
                Id = new Saml2Id(),
                Type = "ArtifactResponse",
                InResponseTo = resolveRequest.Id,
                Issuer = new EntityId(issuerUri),
                IssueInstant = now.ToSamlDateTimeString(),
                Status = new SamlResponseStatus(resolved
                    ? "urn:oasis:names:tc:SAML:2.0:status:Success"
                    : "urn:oasis:names:tc:SAML:2.0:status:Requester"),
                SamlMessageType = resolved ? artifactData.MessageType : null,
                SamlMessageXml = resolved ? artifactData.Message : null
            };

            // Signed with the stored message inside, so the signature covers it too.
            var signedResponse = signingService.Sign(samlMessageXmlSerializer.Serialize(response).DocumentElement, await signingCertificateStore.GetSigningCertificate(), signingOptions);

            var soapEnvelope = GeneratedSoapMessage.CreateEnvelope(signedResponse);
            if (samlOptions.LogSamlMessages)
            {
                logger.LogDebug("Generated SAML artifact response:\n" + soapEnvelope);
            }

            return new GeneratedSoapMessage
            {
                Message = response,
                SoapEnvelope = soapEnvelope
            };
        }

        /// <summary>
        /// An artifact answers with its message only when it is known, not expired, and was issued
        /// to the entity asking for it: the SAML bindings let only the intended recipient resolve it.
        /// </summary>
        private bool IsResolvable(SamlArtifactData artifactData, SamlArtifactResolutionRequest resolveRequest, DateTime now)
        {
            if (artifactData == null)
            {
                logger.LogWarning("Unknown artifact {artifact}", resolveRequest.Artifact);
                return false;
            }

            // Stores keep the kind of time they were given (a logout request's creation time is read
            // back as local time), so the expiry is compared in UTC.
            if (timeComparer.IsAfter(now, artifactData.Expiration.ToUniversalTime(), samlOptions.TimeComparisonTolerance))
            {
                logger.LogWarning("Expired artifact {artifact}: expired at {expiration}", resolveRequest.Artifact, artifactData.Expiration);
                return false;
            }

            if (artifactData.EntityId != resolveRequest.Issuer?.Id)
            {
                logger.LogWarning("Artifact {artifact} was issued to {entityId}, not to the requester {issuer}", resolveRequest.Artifact, artifactData.EntityId, resolveRequest.Issuer?.Id);
                return false;
            }

            return true;
        }
    }
}
