/*
 * Sends SAML single logout requests to service providers one at a time, carrying progress between
 * calls in persisted data keyed by a relay state. InitializeSlo loads the logout message, builds
 * the list of providers to notify (without the requester), derives the relay state by hashing the
 * logout ID and hands off to GenerateRequest. GenerateRequest builds a request for the first
 * provider in the list, removes that provider and stores the rest under the relay state. Each
 * later GenerateNextSloRequest call with that relay state reloads the stored list and repeats this
 * until the list is empty, then returns the completion URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Generators.Models;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services.Models;
using Cydetra.Saml.Stores;

namespace Cydetra.Saml.Services
{
    /// <inheritdoc />
    public class SamlIterativeSloService : ISamlIterativeSloService
    {
        private readonly ISamlPathConfiguration pathConfiguration;
        private readonly ISamlEndpointService endpointService;
        private readonly ISamlSloRequestGenerator requestGenerator;
        /// <summary>
        /// Holds the SamlIterativeSloData between calls, keyed by relay state; it is the only state
        /// shared across the iterative steps.
        /// </summary>
        private readonly ISamlPersistedGrantService persistedGrantService;
        private readonly ISamlIdentityServerLogoutMessageStore logoutMessageStore;
        private readonly IServiceProviderStore serviceProviderStore;
        private readonly ILogger<ISamlIterativeSloService> logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="SamlIterativeSloService" /> class.
        /// </summary>
        /// <param name="pathConfiguration">The SAML path configuration.</param>
        /// <param name="endpointService">The endpoint service.</param>
        /// <param name="requestGenerator">The service provider logout request generator.</param>
        /// <param name="persistedGrantService">The SAML persisted grant service.</param>
        /// <param name="logoutMessageStore">The logout message store.</param>
        /// <param name="serviceProviderStore">The service provider store.</param>
        /// <param name="logger">The logger.</param>
        public SamlIterativeSloService(
            ISamlPathConfiguration pathConfiguration,
            ISamlEndpointService endpointService,
            ISamlSloRequestGenerator requestGenerator,
            ISamlPersistedGrantService persistedGrantService,
            ISamlIdentityServerLogoutMessageStore logoutMessageStore,
            IServiceProviderStore serviceProviderStore,
            ILogger<ISamlIterativeSloService> logger)
        {
            // Every dependency is required, so a missing registration fails at construction rather
            // than partway through a logout.
            this.pathConfiguration = pathConfiguration ?? throw new ArgumentNullException(nameof(pathConfiguration));
            this.endpointService = endpointService ?? throw new ArgumentNullException(nameof(endpointService));
            this.requestGenerator = requestGenerator ?? throw new ArgumentNullException(nameof(requestGenerator));
            this.persistedGrantService = persistedGrantService ?? throw new ArgumentNullException(nameof(persistedGrantService));
            this.logoutMessageStore = logoutMessageStore ?? throw new ArgumentNullException(nameof(logoutMessageStore));
            this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException(nameof(serviceProviderStore));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<SamlIterativeSloResult> InitializeSlo(string logoutId, string completionUrl)
        {
            // Whitespace-only values count as missing and are reported as ArgumentNullException.
            if (string.IsNullOrWhiteSpace(logoutId))
            {
                throw new ArgumentNullException(nameof(logoutId));
            }

            if (string.IsNullOrWhiteSpace(completionUrl))
            {
                throw new ArgumentNullException(nameof(completionUrl));
            }

            // An unknown logout ID yields an Error result rather than an exception.
            var logoutMessage = await this.logoutMessageStore.Get(logoutId);
            if (logoutMessage == null)
            {
                return SamlIterativeSloResult.Error($"InitializeSlo: Logout information not found for the given logoutId: {logoutId}");
            }

            // The hashed logout ID becomes the relay state that travels with each request and the
            // key under which the remaining work is stored.
            var hashedRelayState = logoutId.CreateSha256Hash();
            this.logger.LogDebug($"Generated relay state '{hashedRelayState}' for iterative logout associated with logout ID '{logoutId}'");

            // ToList builds a new list, so later removals do not touch the logout message's
            // collection; a null collection becomes an empty list.
            var serviceProvidersToNotify = logoutMessage.ServiceProviderIds?.ToList() ?? new List<string>();

            // Do not send a logout request to the originating requestor.
            if (!string.IsNullOrWhiteSpace(logoutMessage.RequestingServiceProviderId))
            {
                // List.Remove drops only the first match, so duplicates survive: [A, B, A] with
                // requester A leaves [B, A].
                serviceProvidersToNotify.Remove(logoutMessage.RequestingServiceProviderId);
            }

            // With nothing to send, nothing is persisted and the caller goes straight to the
            // completion URL.
            if (!serviceProvidersToNotify.Any())
            {
                this.logger.LogDebug($"InitializeSlo:  No work to be done - no service providers to notify for LogoutId '{logoutId}'");
                return SamlIterativeSloResult.Complete(completionUrl);
            }

            var sloData = new SamlIterativeSloData
            {
                SubjectId = logoutMessage.SubjectId,
                ServiceProviderIds = serviceProvidersToNotify,
                CompletionUrl = completionUrl
            };

            return await this.GenerateRequest(sloData, hashedRelayState);
        }

        /// <inheritdoc />
        public async Task<SamlIterativeSloResult> GenerateNextSloRequest(string relayState)
        {
            if (string.IsNullOrWhiteSpace(relayState))
            {
                // No completion URL is known here, so the Complete result carries null.
                this.logger.LogWarning("GenerateNextSloRequest: No work to be done - RelayState is null.");
                return SamlIterativeSloResult.Complete(null);
            }

            // This is the data stored by the previous GenerateRequest call for the same relay
            // state.
            var sloData = await this.persistedGrantService.GetSloData(relayState);

            if (sloData == null)
            {
                this.logger.LogWarning($"GenerateNextSloRequest: No work to be done - SLO data not found for the given RelayState '{relayState}'");
                return SamlIterativeSloResult.Complete(null);
            }

            // An empty list means the request for the last provider was already produced by an
            // earlier call.
            if (!sloData.ServiceProviderIds.Any())
            {
                this.logger.LogDebug($"GenerateNextSloRequest: All Service Providers have been notified for RelayState '{relayState}'. Completion url: {sloData.CompletionUrl}");
                return SamlIterativeSloResult.Complete(sloData.CompletionUrl);
            }

            // The same relay state is reused, so the stored record is overwritten with the
            // shortened list.
            return await this.GenerateRequest(sloData, relayState);
        }

        internal async Task<SamlIterativeSloResult> GenerateRequest(SamlIterativeSloData sloData, string relayState)
        {
            // Both callers check that the list is non-empty first, so this yields a real provider
            // ID.
            var firstServiceProviderId = sloData.ServiceProviderIds.FirstOrDefault();
            var serviceProvider = await this.serviceProviderStore.FindServiceProviderByEntityId(firstServiceProviderId);

            // Error paths return before removing the provider or storing data. On a later call,
            // any previously stored list still begins with this provider, and on the first call
            // nothing is stored at all.
            if (serviceProvider == null)
            {
                return this.HandleError($"Cannot generate SLO request as service provider could not be found: '{firstServiceProviderId}'. SLO RelayState: '{relayState}'");
            }

            var sloEndpoint = this.endpointService.GetSloEndpoint(serviceProvider.SingleLogoutServices);
            if (sloEndpoint == null)
            {
                return this.HandleError($"Cannot generate SLO request for service provider '{serviceProvider.EntityId}'. Unable to find SLO endpoint with a supported binding type. SLO RelayState: '{relayState}'");
            }

            GeneratedMessage generatedRequest;

            // The binding is chosen by exact string comparison with the SAML 2.0 binding URIs.
            // Only these three are handled, and any other value falls through to the error at the
            // end.
            if (sloEndpoint.Binding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect")
            {
                generatedRequest = await this.requestGenerator.CreateRedirectBindingRequest(new SamlSloRequestData
                {
                    Issuer = new EntityId(this.pathConfiguration.IssuerUri),
                    Destination = new Uri(sloEndpoint.Location),
                    Subject = sloData.SubjectId,
                    RelayState = relayState
                });
            }
            else if (sloEndpoint.Binding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST")
            {
                generatedRequest = await this.requestGenerator.CreatePostBindingRequest(new SamlSloRequestData
                {
                    Issuer = new EntityId(this.pathConfiguration.IssuerUri),
                    Destination = new Uri(sloEndpoint.Location),
                    Subject = sloData.SubjectId,
                    RelayState = relayState
                });
            }
            else if (sloEndpoint.Binding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact")
            {
                // Unlike the other bindings, the artifact request also carries the destination
                // entity ID and an ARS endpoint index of 0.
                generatedRequest = await this.requestGenerator.CreateArtifactBindingRequest(new SamlSloRequestData
                {
                    Issuer = new EntityId(this.pathConfiguration.IssuerUri),
                    Destination = new Uri(sloEndpoint.Location),
                    Subject = sloData.SubjectId,
                    RelayState = relayState,
                    IssuerArsEndpointIndex = 0,
                    DestinationEntityId = new EntityId(serviceProvider.EntityId)
                });
            }
            else
            {
                return this.HandleError($"Cannot generate SLO request for service provider '{serviceProvider.EntityId}'. Unable to find SLO endpoint with a supported binding type. SLO RelayState: '{relayState}'");
            }

            // The provider is removed only after its request is built, then the shortened list is
            // saved. For example, [B, C] produces a request for B and stores [C]. The next call
            // produces a request for C and stores [], and the call after that returns Complete.
            sloData.ServiceProviderIds.Remove(firstServiceProviderId);
            await this.persistedGrantService.StoreSloData(relayState, sloData);

            return SamlIterativeSloResult.NextRequest(generatedRequest);
        }

        /// <summary>
        /// Logs the message at error level and returns it unchanged inside an Error result, so the
        /// log and the caller see the same text.
        /// </summary>
        private SamlIterativeSloResult HandleError(string error)
        {
            this.logger.LogError(error);
            return SamlIterativeSloResult.Error(error);
        }
    }
}
