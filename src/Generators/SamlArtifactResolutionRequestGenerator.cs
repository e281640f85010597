using System;
using System.Threading.Tasks;
using System.Xml;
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
        private const string SoapEnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly ISamlMessageXmlSerializer samlMessageXmlSerializer;
        private readonly ISamlSigningService signingService;
        private readonly ISamlSigningCertificateStore signingCertificateStore;
        private readonly IDateTimeService dateTimeService;
        private readonly SamlOptions samlOptions;
        private readonly SigningOptions signingOptions;
        private readonly ILogger<ISamlArtifactResolutionRequestGenerator> logger;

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

        public async Task<GeneratedSoapMessage> CreateArtifactResolveRequest(EntityId issuer, string artifact, Uri destination)
        {
            if (issuer == null) throw new ArgumentNullException(nameof(issuer));
            if (string.IsNullOrWhiteSpace(artifact)) throw new ArgumentNullException(nameof(artifact));
            if (destination == null) throw new ArgumentNullException(nameof(destination));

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

            var requestXml = samlMessageXmlSerializer.Serialize(request);

            // The SOAP binding has no signature of its own, so the service provider knows the
            // request is this provider's by the message signature alone.
            var signedRequest = signingService.Sign(
                requestXml.DocumentElement,
                await signingCertificateStore.GetSigningCertificate(),
                signingOptions);

            var soapEnvelope = CreateSoapEnvelope(signedRequest);
            if (samlOptions.LogSamlMessages)
            {
                logger.LogDebug("Generated SAML ArtifactResolve request:\n" + soapEnvelope);
            }

            return new GeneratedSoapMessage
            {
                Message = request,
                SoapEnvelope = soapEnvelope
            };
        }

        /// <summary>
        /// Wraps the request in the body of a SOAP 1.1 envelope.
        /// </summary>
        private static string CreateSoapEnvelope(XmlElement request)
        {
            var soapXml = new XmlDocument { PreserveWhitespace = true };
            var envelope = soapXml.CreateElement("SOAP-ENV", "Envelope", SoapEnvelopeNamespace);
            var body = soapXml.CreateElement("SOAP-ENV", "Body", SoapEnvelopeNamespace);
            soapXml.AppendChild(envelope);
            envelope.AppendChild(body);
            body.AppendChild(soapXml.ImportNode(request, true));

            return soapXml.OuterXml;
        }
    }
}
