using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.MessageSerialization.Interfaces;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Generators
{
    /// <summary>
    /// Turns the response a derived generator builds into a message for one binding: serialised,
    /// signed, its assertion encrypted for a service provider that has an encryption certificate,
    /// then posted, redirected or stored under an artifact.
    /// </summary>
    public abstract class BaseResponseGenerator : ISamlResponseGenerator
    {
        private const string AssertionNamespace = "urn:oasis:names:tc:SAML:2.0:assertion";

        private readonly ISamlBindingService bindingService;
        private readonly ISamlSigningService signingService;
        private readonly ISamlEncryptionService encryptionService;
        private readonly ISamlArtifactService artifactService;
        private readonly ISamlSigningCertificateStore signingCertificateStore;
        private readonly ISamlArtifactStore artifactStore;
        private readonly SamlOptions samlOptions;
        private readonly SamlCspOptions cspOptions;
        private readonly SigningOptions signingOptions;
        private readonly ILogger<ISamlResponseGenerator> logger;
        private readonly ISamlMessageXmlSerializer samlMessageXmlSerializer;

        protected BaseResponseGenerator(
            ISamlBindingService bindingService,
            ISamlSigningService signingService,
            ISamlEncryptionService encryptionService,
            ISamlArtifactService artifactService,
            ISamlSigningCertificateStore signingCertificateStore,
            ISamlArtifactStore artifactStore,
            SamlOptions samlOptions,
            SamlCspOptions cspOptions,
            SigningOptions signingOptions,
            ILogger<ISamlResponseGenerator> logger,
            ISamlMessageXmlSerializer samlMessageXmlSerializer)
        {
            this.bindingService = bindingService ?? throw new ArgumentNullException(nameof(bindingService));
            this.signingService = signingService ?? throw new ArgumentNullException(nameof(signingService));
            this.encryptionService = encryptionService ?? throw new ArgumentNullException(nameof(encryptionService));
            this.artifactService = artifactService ?? throw new ArgumentNullException(nameof(artifactService));
            this.signingCertificateStore = signingCertificateStore ?? throw new ArgumentNullException(nameof(signingCertificateStore));
            this.artifactStore = artifactStore ?? throw new ArgumentNullException(nameof(artifactStore));
            this.samlOptions = samlOptions ?? throw new ArgumentNullException(nameof(samlOptions));
            this.cspOptions = cspOptions ?? throw new ArgumentNullException(nameof(cspOptions));
            this.signingOptions = signingOptions ?? throw new ArgumentNullException(nameof(signingOptions));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.samlMessageXmlSerializer = samlMessageXmlSerializer ?? throw new ArgumentNullException(nameof(samlMessageXmlSerializer));
        }

        /// <summary>
        /// Builds the response to <paramref name="request"/>, issued by <paramref name="issuerUri"/>.
        /// </summary>
        protected abstract Task<SamlResponse> CreateResponse(ValidatedSamlMessage request, string issuerUri);

        public async Task<GeneratedMessage> CreatePostBindingResponse(ValidatedSamlMessage request, string issuerUri)
        {
            logger.LogDebug("Creating SAML post binding response");

            var response = await CreateResponse(request, issuerUri);
            var responseXml = await CreateResponseXml(request, response, await signingCertificateStore.GetSigningCertificate(), signMessage: true);

            // The message is signed already: a certificate here would have the binding service sign
            // it a second time.
            var formPostHtml = await bindingService.CreatePostBindingHtml(new PostBindingRequest
            {
                Message = responseXml,
                MessageParameter = "SAMLResponse",
                RelayState = request.RelayState,
                Destination = request.ResponseDestination.Location
            });

            return new GeneratedPostMessage
            {
                Message = response,
                RelayState = request.RelayState,
                DestinationEntityId = GetDestinationEntityId(request),
                FormPostHtml = formPostHtml,
                CspOptions = cspOptions
            };
        }

        public async Task<GeneratedMessage> CreateRedirectBindingResponse(ValidatedSamlMessage request, string issuerUri)
        {
            logger.LogDebug("Creating SAML redirect binding response");

            var response = await CreateResponse(request, issuerUri);
            var signingCertificate = await signingCertificateStore.GetSigningCertificate();

            // The Redirect binding carries no XML signature on the message (an assertion keeps its
            // own); the binding service signs the query string with the certificate instead.
            var responseXml = await CreateResponseXml(request, response, signingCertificate, signMessage: false);

            var queryString = await bindingService.CreateRedirectBindingQueryString(new RedirectBindingRequest
            {
                Message = responseXml,
                MessageParameter = "SAMLResponse",
                RelayState = request.RelayState,
                SigningCertificate = signingCertificate,
                SignatureAlgorithm = signingOptions.SignatureAlgorithm
            });

            return new GeneratedRedirectMessage
            {
                Message = response,
                RelayState = request.RelayState,
                DestinationEntityId = GetDestinationEntityId(request),
                QueryString = queryString
            };
        }

        public async Task<GeneratedMessage> CreateArtifactBindingResponse(ValidatedSamlMessage request, string issuerUri, int arsEndpointIndex = 0)
        {
            logger.LogDebug("Creating SAML artifact binding response");

            var response = await CreateResponse(request, issuerUri);
            // The stored message is handed over whole in the ArtifactResponse, so it is signed as
            // for the POST binding.
            var responseXml = await CreateResponseXml(request, response, await signingCertificateStore.GetSigningCertificate(), signMessage: true);

            // The artifact names this provider and the resolution service at arsEndpointIndex; it
            // is stored before delivery so the receiver can resolve it as soon as it arrives.
            var artifact = artifactService.CreateArtifact(issuerUri, arsEndpointIndex);
            var destinationEntityId = GetDestinationEntityId(request);
            await StoreArtifact(destinationEntityId, response, responseXml, artifact);

            logger.LogDebug("Stored SAML response {messageId} under artifact {artifact}", response.Id?.Value, artifact);

            // As for requests, binding names are compared exactly; any other value returns an
            // error message, though the artifact has already been stored.
            if (samlOptions.ArtifactDeliveryBindingType == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect")
            {
                var queryString = await bindingService.CreateRedirectBindingQueryString(new SamlArtifactRedirectBindingRequest(artifact, request.RelayState));

                return new GeneratedRedirectMessage
                {
                    Message = response,
                    RelayState = request.RelayState,
                    DestinationEntityId = destinationEntityId,
                    QueryString = queryString
                };
            }
            else if (samlOptions.ArtifactDeliveryBindingType == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST")
            {
                var formPostHtml = await bindingService.CreatePostBindingHtml(new SamlArtifactPostBindingRequest(artifact, request.ResponseDestination.Location, request.RelayState));

                return new GeneratedPostMessage
                {
                    Message = response,
                    RelayState = request.RelayState,
                    DestinationEntityId = destinationEntityId,
                    FormPostHtml = formPostHtml,
                    CspOptions = cspOptions
                };
            }

            return new GeneratedRedirectMessage
            {
                Error = "Unsupported artifact delivery binding type '" + samlOptions.ArtifactDeliveryBindingType + "'",
                ErrorDescription = "Artifact can only be delivered using 'urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST' or 'urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect'."
            };
        }

        /// <summary>
        /// Serialises the response; signs its assertion when the service provider wants signed
        /// assertions, then encrypts it when the service provider has an encryption certificate; and
        /// last, when <paramref name="signMessage"/>, signs the message, so that signature covers
        /// the assertion as sent.
        /// </summary>
        private async Task<XmlDocument> CreateResponseXml(
            ValidatedSamlMessage request,
            SamlResponse response,
            X509Certificate2 signingCertificate,
            bool signMessage)
        {
            var responseXml = samlMessageXmlSerializer.Serialize(response);

            // Only a sign-on response has an assertion; a logout response goes straight to the
            // message signature.
            var assertion = responseXml.DocumentElement["Assertion", AssertionNamespace];
            if (assertion != null)
            {
                if (request.ServiceProvider.SignAssertions)
                {
                    assertion = signingService.Sign(assertion, signingCertificate, signingOptions);
                }

                // Encrypted after signing: the service provider checks the signature of the
                // assertion it has decrypted.
                if (request.ServiceProvider.EncryptionCertificate != null)
                {
                    await EncryptAssertion(assertion, request.ServiceProvider.EncryptionCertificate);
                }
            }

            if (signMessage)
            {
                signingService.Sign(responseXml.DocumentElement, signingCertificate, signingOptions);
            }

            if (samlOptions.LogSamlMessages)
            {
                logger.LogDebug("Generated SAML response:\n" + responseXml.OuterXml);
            }

            return responseXml;
        }

        /// <summary>
        /// Stores the serialised response under the artifact so the destination entity can resolve
        /// it until its issue instant plus the configured artifact lifetime.
        /// </summary>
        private async Task StoreArtifact(string destinationEntityId, SamlResponse response, XmlDocument responseXml, string artifact)
        {
            // As for requests, the creation time is the issue instant read back from the message:
            // failure is an error because the expiry cannot be computed without it.
            if (!DateTime.TryParse(
                    response.IssueInstant,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var creationTime))
            {
                throw new InvalidOperationException("Unable to store artifact. Unable to determine message creation time.");
            }

            await artifactStore.Store(artifact, new SamlArtifactData
            {
                EntityId = destinationEntityId,
                Message = responseXml.OuterXml,
                MessageType = response.Type,
                CreationTime = creationTime,
                Expiration = creationTime.Add(samlOptions.ArtifactLifeTime)
            });
        }

        /// <summary>
        /// Replaces the assertion with an EncryptedAssertion holding its encrypted form.
        /// </summary>
        private async Task EncryptAssertion(XmlElement assertion, X509Certificate2 encryptionCertificate)
        {
            using var publicKey = encryptionCertificate.GetRSAPublicKey();
            var encryptedData = await encryptionService.CreateEncryptedXml(assertion, publicKey);

            var document = assertion.OwnerDocument;
            var encryptedAssertion = document.CreateElement(assertion.Prefix, "EncryptedAssertion", AssertionNamespace);
            encryptedAssertion.AppendChild(document.ImportNode(encryptedData, true));
            assertion.ParentNode.ReplaceChild(encryptedAssertion, assertion);
        }

        /// <summary>
        /// A logout request restored from storage has no service provider when the provider has
        /// since been removed; its stored entity id still names it.
        /// </summary>
        private static string GetDestinationEntityId(ValidatedSamlMessage request)
        {
            return request.ServiceProvider?.EntityId ?? request.EntityId;
        }
    }
}
