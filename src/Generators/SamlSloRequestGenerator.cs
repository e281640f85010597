/*
 * Builds SAML LogoutRequest messages for single logout and packages them for the HTTP-Redirect,
 * HTTP-POST or Artifact binding. Each entry point calls CreateRequest for a freshly timestamped
 * request and CreateRelayState to reuse or generate a relay state. Redirect and POST serialize the
 * request and hand it to the binding service along with the stored signing certificate and
 * RSA-SHA256. The artifact path instead stores the serialized request under a new artifact, then
 * delivers only the artifact over the configured delivery binding. Generated XML is written to the
 * debug log only when LogSamlMessages is on.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Generators.Models;
using Cydetra.Saml.MessageSerialization.Interfaces;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;

namespace Cydetra.Saml.Generators
{
    public class SamlSloRequestGenerator : ISamlSloRequestGenerator
    {
        private readonly SamlOptions samlOptions;
        private readonly SigningOptions signingOptions;
        private readonly SamlCspOptions cspOptions;
        private readonly ISamlBindingService bindingService;
        private readonly IDateTimeService dateTimeService;
        private readonly ISamlSigningCertificateStore signingCertificateStore;
        private readonly ISamlArtifactStore artifactStore;
        private readonly ISamlArtifactService artifactService;
        private readonly ILogger<ISamlSloRequestGenerator> logger;
        private readonly ISamlMessageXmlSerializer samlMessageXmlSerializer;

        /// <summary>
        /// Every dependency, the options objects included, is required; a null one throws
        /// ArgumentNullException at construction.
        /// </summary>
        public SamlSloRequestGenerator(
            ISamlBindingService bindingService,
            IDateTimeService dateTimeService,
            ISamlSigningCertificateStore signingCertificateStore,
            ISamlArtifactStore artifactStore,
            ISamlArtifactService artifactService,
            SamlOptions samlOptions,
            SigningOptions signingOptions,
            SamlCspOptions cspOptions,
            ILogger<ISamlSloRequestGenerator> logger,
            ISamlMessageXmlSerializer samlMessageXmlSerializer)
        {
            this.bindingService = bindingService ?? throw new ArgumentNullException(nameof(bindingService));
            this.dateTimeService = dateTimeService ?? throw new ArgumentNullException(nameof(dateTimeService));
            this.signingCertificateStore = signingCertificateStore ?? throw new ArgumentNullException(nameof(signingCertificateStore));
            this.artifactStore = artifactStore ?? throw new ArgumentNullException(nameof(artifactStore));
            this.artifactService = artifactService ?? throw new ArgumentNullException(nameof(artifactService));
            this.samlOptions = samlOptions ?? throw new ArgumentNullException(nameof(samlOptions));
            this.signingOptions = signingOptions ?? throw new ArgumentNullException(nameof(signingOptions));
            this.cspOptions = cspOptions ?? throw new ArgumentNullException(nameof(cspOptions));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.samlMessageXmlSerializer = samlMessageXmlSerializer ?? throw new ArgumentNullException(nameof(samlMessageXmlSerializer));
        }

        /// <summary>
        /// Produces the query string for a front-channel redirect; the returned message pairs it
        /// with the request object and the relay state actually used.
        /// </summary>
        public async Task<GeneratedRedirectMessage> CreateRedirectBindingRequest(SamlSloRequestData sloRequestData)
        {
            logger.LogDebug("Creating SAML redirect binding request");

            if (sloRequestData == null) throw new ArgumentNullException(nameof(sloRequestData));

            var request = CreateRequest(sloRequestData);

            var requestXml = samlMessageXmlSerializer.Serialize(request);
            // The logged XML includes the subject's NameID taken from the input data.
            if (this.samlOptions.LogSamlMessages)
            {
                logger.LogDebug("Generated SAML request:\n" + requestXml.OuterXml);
            }

            var relayState = CreateRelayState(sloRequestData.RelayState);
            // The algorithm is fixed to RSA-SHA256 here; SigningOptions is passed to the binding
            // service separately.
            var signatureAlgorithm = SignedXml.XmlDsigRSASHA256Url;

            var queryString = await bindingService.CreateRedirectBindingQueryString(new RedirectBindingRequest
            {
                Message = requestXml,
                MessageParameter = "SAMLRequest",
                RelayState = relayState,
                SigningCertificate = await signingCertificateStore.GetSigningCertificate(),
                SignatureAlgorithm = signatureAlgorithm,
                SigningOptions = signingOptions
            });

            return new GeneratedRedirectMessage
            {
                Message = request,
                RelayState = relayState,
                QueryString = queryString
            };
        }

        /// <summary>
        /// Produces an auto-posting HTML form; the built request needs a Destination, since its
        /// OriginalString becomes the form target.
        /// </summary>
        public async Task<GeneratedPostMessage> CreatePostBindingRequest(SamlSloRequestData sloRequestData)
        {
            logger.LogDebug("Creating SAML post binding request");

            if (sloRequestData == null) throw new ArgumentNullException(nameof(sloRequestData));

            var request = CreateRequest(sloRequestData);

            var requestXml = samlMessageXmlSerializer.Serialize(request);
            if (this.samlOptions.LogSamlMessages)
            {
                logger.LogDebug("Generated SAML request:\n" + requestXml.OuterXml);
            }

            var relayState = CreateRelayState(sloRequestData.RelayState);
            var signatureAlgorithm = SignedXml.XmlDsigRSASHA256Url;

            var formPostHtml = await bindingService.CreatePostBindingHtml(new PostBindingRequest
            {
                Message = requestXml,
                MessageParameter = "SAMLRequest",
                RelayState = relayState,
                SigningCertificate = await signingCertificateStore.GetSigningCertificate(),
                SignatureAlgorithm = signatureAlgorithm,
                SigningOptions = signingOptions,
                Destination = request.Destination.OriginalString
            });

            // The CSP options are returned with the HTML for whoever writes the response headers.
            return new GeneratedPostMessage
            {
                Message = request,
                RelayState = relayState,
                FormPostHtml = formPostHtml,
                CspOptions = this.cspOptions
            };
        }

        /// <summary>
        /// Only a reference travels to the SP, so the request is stored first for later resolution
        /// by the artifact.
        /// </summary>
        public async Task<GeneratedMessage> CreateArtifactBindingRequest(SamlSloRequestData sloRequestData)
        {
            if (sloRequestData == null) throw new ArgumentNullException(nameof(sloRequestData));

            logger.LogDebug("Creating SAML Artifact binding SLO request");

            var request = CreateRequest(sloRequestData);

            var relayState = CreateRelayState(sloRequestData.RelayState);
            // The artifact is built from the issuer's entity ID and IssuerArsEndpointIndex.
            var artifact = artifactService.CreateArtifact(sloRequestData.Issuer.Id, sloRequestData.IssuerArsEndpointIndex);

            // Stored before any delivery message exists, so a failing store throws and no artifact
            // is sent.
            await StoreArtifact(sloRequestData.DestinationEntityId, request, artifact);

            var requestXml = samlMessageXmlSerializer.Serialize(request);
            if (this.samlOptions.LogSamlMessages)
            {
                logger.LogDebug("Generated and stored SAML artifact request {artifact} for request {request}.", artifact, requestXml.OuterXml);
            }

            // The delivery binding is chosen by exact, case-sensitive match against the two SAML
            // binding URNs.
            if (samlOptions.ArtifactDeliveryBindingType == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect")
            {
                var queryString = await bindingService.CreateRedirectBindingQueryString(new SamlArtifactRedirectBindingRequest(artifact, relayState));

                return new GeneratedRedirectMessage
                {
                    RelayState = relayState,
                    QueryString = queryString,
                    Message = request
                };
            }
            else if (samlOptions.ArtifactDeliveryBindingType == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST")
            {
                // Destination may be null here; the null-conditional passes a null target to the
                // binding service instead of throwing.
                var formPostHtml = await bindingService.CreatePostBindingHtml(new SamlArtifactPostBindingRequest(artifact, sloRequestData.Destination?.OriginalString, relayState));

                return new GeneratedPostMessage
                {
                    RelayState = relayState,
                    FormPostHtml = formPostHtml,
                    CspOptions = cspOptions,
                    Message = request
                };
            }

            // Any other delivery setting returns an error message with no query string, form or
            // request instead of throwing; the artifact stays stored.
            return new GeneratedRedirectMessage
            {
                Error = "Unsupported artifact delivery binding type '" + samlOptions.ArtifactDeliveryBindingType + "'",
                ErrorDescription = "Artifact can only be delivered using 'urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST' or 'urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect'."
            };
        }

        /// <summary>
        /// Stores the request keyed by the artifact string and records the destination SP's entity
        /// ID; a blank artifact is rejected just like a null one.
        /// </summary>
        internal virtual async Task StoreArtifact(EntityId destinationEntityId, SamlRequest request, string artifact)
        {
            if (destinationEntityId == null) throw new ArgumentNullException(nameof(destinationEntityId));
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (string.IsNullOrWhiteSpace(artifact)) throw new ArgumentNullException(nameof(artifact));

            // Creation time is read back from the IssueInstant text, so expiry counts from when
            // the request was stamped: issued 10:00:00 with a five-minute ArtifactLifeTime, it
            // expires at 10:05:00. Unparseable text throws.
            if (!(DateTime.TryParse(request.IssueInstant, out var requestCreationTime)))
            {
                throw new InvalidOperationException("Unable to store artifact. Unable to determine message creation time.");
            }

            var requestXml = samlMessageXmlSerializer.Serialize(request);
            await artifactStore.Store(artifact, new SamlArtifactData
            {
                EntityId = destinationEntityId.Id,
                Message = requestXml.OuterXml,
                MessageType = request.Type,
                CreationTime = requestCreationTime,
                Expiration = requestCreationTime.Add(samlOptions.ArtifactLifeTime)
            });
        }

        private string CreateRelayState(string requestedRelayState)
        {
            // A non-blank caller value is returned unchanged. Otherwise 18 random bytes are
            // Base64url-encoded into a 24-character token, since 18 bytes form whole 3-byte groups
            // and need no padding.
            if (!string.IsNullOrWhiteSpace(requestedRelayState))
            {
                return requestedRelayState;
            }

            var randomData = SamlCryptoRandom.CreateRandomBytes(18);
            return Base64UrlTextEncoder.Encode(randomData);
        }


        /// <summary>
        /// Reads the clock on every call, so each binding method gets its own instant, with a
        /// two-minute validity and the user-initiated logout reason; overriding it changes the
        /// request for all three bindings.
        /// </summary>
        protected virtual SamlRequest CreateRequest(SamlSloRequestData sloRequestData)
        {
            var issueInstant = dateTimeService.GetCurrentUtcDateTime();

            return new SamlRequest
            {
                Type = "LogoutRequest",
                Destination = sloRequestData.Destination,
                Issuer = sloRequestData.Issuer,
                NameId = new Saml2NameIdentifier(sloRequestData.Subject),
                IssueInstant = issueInstant.UtcDateTime.ToSamlDateTimeString(),
                NotOnOrAfter = issueInstant.UtcDateTime.AddMinutes(2).ToSamlDateTimeString(),
                Reason = "urn:oasis:names:tc:SAML:2.0:logout:user"
            };
        }
    }
}
