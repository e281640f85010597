/*
 * Builds an ArtifactResolve request for an artifact, serialises it to XML, signs its root element
 * with the current signing certificate and wraps the signed element in a SOAP envelope. The
 * serializer, signing service and certificate store are used in that order, since the signature
 * has to cover the finished XML and the envelope has to hold the signed element. The options
 * decide the signing settings and whether the envelope is logged.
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

namespace Cydetra.Saml.Generators
{
    /// <summary>
    /// Builds the signed ArtifactResolve that asks a service provider's artifact resolution service
    /// for the message behind an artifact, in a SOAP 1.1 envelope.
    /// </summary>
    public class SamlArtifactResolutionRequestGenerator : ISamlArtifactResolutionRequestGenerator
    {
        private readonly ISamlMessageXmlSerializer samlMessageXmlSerializer;
        private readonly ISamlSigningService signingService;
        private readonly ISamlSigningCertificateStore signingCertificateStore;
        private readonly IDateTimeService dateTimeService;
        private readonly SamlOptions samlOptions;
        private readonly SigningOptions signingOptions;
        private readonly ILogger<ISamlArtifactResolutionRequestGenerator> logger;

        /// <summary>
        /// Every dependency is required; a null one throws ArgumentNullException here rather than
        /// failing later inside a request.
        /// </summary>
        public SamlArtifactResolutionRequestGenerator(
            ISamlMessageXmlSerializer samlMessageXmlSerializer,
            ISamlSigningService signingService,
            ISamlSigningCertificateStore signingCertificateStore,
            IDateTimeService dateTimeService,
            SamlOptions samlOptions,
            SigningOptions signingOptions,
            ILogger<ISamlArtifactResolutionRequestGenerator> logger)
        {
            this.samlMessageXmlSerializer = samlMessageXmlSerializer ?? throw new ArgumentNullException(nameof(samlMessageXmlSerializer));
            this.signingService = signingService ?? throw new ArgumentNullException(nameof(signingService));
            this.signingCertificateStore = signingCertificateStore ?? throw new ArgumentNullException(nameof(signingCertificateStore));
            this.dateTimeService = dateTimeService ?? throw new ArgumentNullException(nameof(dateTimeService));
            this.samlOptions = samlOptions ?? throw new ArgumentNullException(nameof(samlOptions));
            this.signingOptions = signingOptions ?? throw new ArgumentNullException(nameof(signingOptions));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// issuer becomes the request's Issuer and destination its Destination; artifact is copied
        /// as given, with no check on its form.
        /// </summary>
        public async Task<GeneratedSoapMessage> CreateArtifactResolveRequest(EntityId issuer, string artifact, Uri destination)
        {
            // A fresh ID each time: the ArtifactResponse must answer this very request.
            var request = new SamlArtifactResolutionRequest
            {
                Id = new Saml2Id(),
                Type = "ArtifactResolve",
                IssueInstant = dateTimeService.GetCurrentUtcDateTime().UtcDateTime.ToSamlDateTimeString(),
                Destination = destination,
                Issuer = issuer,
                Artifact = artifact
            };

            // Unsigned at this point; the ID set above is kept, since the serializer assigns one
            // only when none is present.
            var requestXml = samlMessageXmlSerializer.Serialize(request);

            // The SOAP binding has no signature of its own, so the service provider knows the
            // request is this provider's by the message signature alone.
            var signedRequest = signingService.Sign(
                requestXml.DocumentElement,
                await signingCertificateStore.GetSigningCertificate(),
                signingOptions);

            var soapEnvelope = GeneratedSoapMessage.CreateEnvelope(signedRequest);
            // The whole envelope, signature included, is logged at debug level only when
            // LogSamlMessages is on.
            if (samlOptions.LogSamlMessages)
            {
                logger.LogDebug("Generated SAML ArtifactResolve request:\n" + soapEnvelope);
            }

            // Message keeps the request model next to its envelope, so its Id, which the answer's
            // InResponseTo should name, is at hand without reading the XML.
            return new GeneratedSoapMessage
            {
                Message = request,
                SoapEnvelope = soapEnvelope
            };
        }
    }
}
