/*
 * Resolves a SAML artifact by asking the service provider that issued it for the message it stands
 * for. ResolveArtifact parses the artifact, finds the provider from the artifact's source ID, and
 * picks one of its artifact resolution endpoints by the artifact's endpoint index. It then builds
 * an ArtifactResolve request, sends it over SOAP with a named HTTP client, and validates the reply
 * against the request's ID. After the argument checks, every failure is logged and yields null, so
 * callers must treat null as a failed resolution; only blank arguments throw.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Logging;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Services
{
    /// <inheritdoc />
    public class SamlIdpArtifactResolutionService : ISamlArtifactResolutionService
    {
        private readonly ISamlArtifactService artifactService;
        private readonly ISamlEndpointService endpointService;
        private readonly ISoapRequestService soapRequestService;
        private readonly ISamlArtifactIssuerResolver artifactIssuerResolver;
        private readonly ISamlArtifactResolutionRequestGenerator artifactResolveRequestGenerator;
        private readonly ISamlIdpArtifactResponseValidator artifactResponseValidator;
        private readonly System.Net.Http.IHttpClientFactory clientFactory;
        private readonly ILogger<ISamlArtifactResolutionService> logger;

        /// <summary>
        /// Initializes a new instance of the SamlIdpArtifactResolutionService class.
        /// </summary>
        /// <param name="artifactService">The <see cref="ISamlArtifactService"/>.</param>
        /// <param name="endpointService">Service for getting saml endpoints.</param>
        /// <param name="soapRequestService">Service for sending soap request and receiving response.</param>
        /// <param name="artifactIssuerResolver">The artifact issuer resolver.</param>
        /// <param name="artifactResolveRequestGenerator">Creates artifact resolution requests.</param>
        /// <param name="artifactResponseValidator">Validates artifact resolution responses.</param>
        /// <param name="clientFactory">The http client factory.</param>
        /// <param name="logger">The logger.</param>
        public SamlIdpArtifactResolutionService(
            ISamlArtifactService artifactService,
            ISamlEndpointService endpointService,
            ISoapRequestService soapRequestService,
            ISamlArtifactIssuerResolver artifactIssuerResolver,
            ISamlArtifactResolutionRequestGenerator artifactResolveRequestGenerator,
            ISamlIdpArtifactResponseValidator artifactResponseValidator,
            System.Net.Http.IHttpClientFactory clientFactory,
            ILogger<ISamlArtifactResolutionService> logger)
        {
            this.artifactService = artifactService ?? throw new ArgumentNullException(nameof(artifactService));
            this.endpointService = endpointService ?? throw new ArgumentNullException(nameof(endpointService));
            this.soapRequestService = soapRequestService ?? throw new ArgumentNullException(nameof(soapRequestService));
            this.artifactIssuerResolver = artifactIssuerResolver ?? throw new ArgumentNullException(nameof(artifactIssuerResolver));
            this.artifactResolveRequestGenerator = artifactResolveRequestGenerator ?? throw new ArgumentNullException(nameof(artifactResolveRequestGenerator));
            this.artifactResponseValidator = artifactResponseValidator ?? throw new ArgumentNullException(nameof(artifactResponseValidator));
            this.clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<ValidatedSamlMessage> ResolveArtifact(string artifact, string issuerUri)
        {
            if (string.IsNullOrWhiteSpace(artifact))
            {
                throw new ArgumentNullException(nameof(artifact));
            }

            if (string.IsNullOrWhiteSpace(issuerUri))
            {
                throw new ArgumentNullException(nameof(issuerUri));
            }

            // Parse errors of any kind are caught and turned into a logged null, which matches the
            // other failure paths instead of propagating an exception.
            ISamlArtifact parsedArtifact;
            try
            {
                parsedArtifact = artifactService.ParseArtifact(artifact);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Failed to parse artifact '{artifact}'");
                return null;
            }

            // The provider is looked up by the source ID carried inside the artifact, not by
            // issuerUri, which only becomes the issuer of the outgoing request.
            var serviceProvider = await artifactIssuerResolver.ResolveServiceProvider(parsedArtifact.SourceId);
            if (serviceProvider == null)
            {
                return HandleError("Unrecognized artifact issuer");
            }

            // With no resolution endpoints configured, the index lookup below could not succeed,
            // so this case gets its own error message.
            if (!serviceProvider.ArtifactResolutionServices.Any())
            {
                return HandleError("Service Provider ARS Endpoint not configured");
            }

            // The endpoint index from the artifact chooses which of the provider's configured
            // endpoints receives the request. A null result means there is no usable match.
            var serviceProviderEndpoint = endpointService.GetArsEndpoint(
                serviceProvider.ArtifactResolutionServices,
                parsedArtifact.EndpointIndex);
            if (serviceProviderEndpoint == null)
            {
                return HandleError("Unable to determine Service Provider ARS endpoint");
            }

            // issuerUri becomes the Issuer of the outgoing request, and the original unparsed
            // artifact string is sent, not the parsed form.
            var resolveRequest = await artifactResolveRequestGenerator.CreateArtifactResolveRequest(
                new EntityId(issuerUri),
                artifact,
                new Uri(serviceProviderEndpoint.Location));

            if (resolveRequest == null || resolveRequest.IsError)
            {
                // The null-conditional accesses keep this message buildable when the generator
                // returned null; in that case the error parts are simply empty.
                return HandleError("Failed to create ArtifactResolve request. Error: " + resolveRequest?.Error + ", Error description: " + resolveRequest?.ErrorDescription);
            }

            // The HTTP client is created from the factory under the name "saml2pSoapClient", so
            // its handlers and settings come from whatever is registered under that name.
            var resolveResponseString = await soapRequestService.SendRequest(resolveRequest, clientFactory.CreateClient("saml2pSoapClient"));

            // A null, empty or whitespace reply is treated as no response at all.
            if (string.IsNullOrWhiteSpace(resolveResponseString))
            {
                return HandleError("Failed to get Artifact Response");
            }

            // The request's message ID is passed so the validator can tie the response to this
            // specific request.
            var resolveResponse = await artifactResponseValidator.Validate(resolveResponseString,
                resolveRequest.Message.Id);

            if (resolveResponse == null || resolveResponse.IsError)
            {
                // When validation produced a message but rejected it, that message's details are
                // logged before the summary error.
                if (resolveResponse?.ValidatedMessage != null)
                {
                    logger.LogError($"ArtifactResponse validation failed.\n{new ValidatedSamlMessageLog(resolveResponse.ValidatedMessage)}");
                }

                return HandleError($"ArtifactResponse validation failed. Error: '{resolveResponse?.Error}', Error description: '{resolveResponse?.ErrorDescription}'");
            }

            return resolveResponse.ValidatedMessage;
        }

        /// <summary>
        /// Single exit point for every failure: it logs the message at error level and returns
        /// null. Because it is internal virtual, a subclass in the same assembly can change how
        /// failures are reported.
        /// </summary>
        internal virtual ValidatedSamlMessage HandleError(string logMessage)
        {
            logger.LogError(logMessage);
            return null;
        }
    }
}
