/*
 * Runs single logout one service provider at a time. InitializeSlo reads the logout message,
 * removes the requesting provider, and lets the subclass's RemoveNonSamlServiceProviders drop the
 * others that are not SAML. It then issues the first request. After each provider answers,
 * GenerateNextSloRequest loads the remaining list by relay state and issues the next request. When
 * the list is empty, it returns the completion URL. GenerateRequest owns the shared state: it
 * removes the provider just handled and stores the shortened list under the relay state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Generators.Models;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services.Models;
using Cydetra.Saml.Stores;

namespace Cydetra.Saml.Services;

public abstract class SamlBaseIterativeSloService(
    ISamlPathConfiguration pathConfiguration,
    ISamlEndpointService endpointService,
    ISamlSloRequestGenerator requestGenerator,
    ISamlPersistedGrantService persistedGrantService,
    ISamlIdentityServerLogoutMessageStore logoutMessageStore,
    IServiceProviderStore serviceProviderStore,
    ILogger<ISamlIterativeSloService> logger)
    : ISamlIterativeSloService
{
    private readonly ISamlPathConfiguration pathConfiguration = pathConfiguration ?? throw new ArgumentNullException(nameof(pathConfiguration));
    private readonly ISamlEndpointService endpointService = endpointService ?? throw new ArgumentNullException(nameof(endpointService));
    private readonly ISamlSloRequestGenerator requestGenerator = requestGenerator ?? throw new ArgumentNullException(nameof(requestGenerator));
    private readonly ISamlPersistedGrantService persistedGrantService = persistedGrantService ?? throw new ArgumentNullException(nameof(persistedGrantService));
    private readonly ISamlIdentityServerLogoutMessageStore logoutMessageStore = logoutMessageStore ?? throw new ArgumentNullException(nameof(logoutMessageStore));
    /// <summary>
    /// Protected so that subclasses implementing RemoveNonSamlServiceProviders can look up
    /// providers and log.
    /// </summary>
    protected readonly IServiceProviderStore serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException(nameof(serviceProviderStore));
    protected readonly ILogger<ISamlIterativeSloService> logger = logger ?? throw new ArgumentNullException(nameof(logger));

    public async Task<SamlIterativeSloResult> InitializeSlo(string logoutId, string completionUrl)
    {
        if (string.IsNullOrWhiteSpace(logoutId))
        {
            throw new ArgumentNullException(nameof(logoutId));
        }
        if (string.IsNullOrWhiteSpace(completionUrl))
        {
            throw new ArgumentNullException(nameof(completionUrl));
        }
        // A missing logout message gives an error result rather than an exception, and
        // ExecuteIterativeSlo turns it into one.
        var logoutContext = await logoutMessageStore.Get(logoutId);
        if (logoutContext == null)
        {
            return SamlIterativeSloResult.Error("InitializeSlo: Logout information not found for the given logoutId: " + logoutId);
        }
        // The relay state is derived from the logout ID and then serves as the key for storing and
        // later loading the SLO data, so every request in one logout run carries the same value.
        var relayState = logoutId.CreateSha256Hash();
        logger.LogDebug("Generated relay state '{RelayState}' for iterative logout associated with logout ID '{LogoutId}'", relayState, logoutId);
        // Copies the IDs into a new list, with null becoming empty, so later removals do not touch
        // the stored logout message.
        var serviceProviders = logoutContext.ServiceProviderIds?.ToList() ?? [];
        // The provider that started the logout is taken out of the list and receives no logout
        // request from here.
        if (!string.IsNullOrWhiteSpace(logoutContext.RequestingServiceProviderId))
        {
            serviceProviders.Remove(logoutContext.RequestingServiceProviderId);
        }
        SamlIterativeSloData sloData = new()
        {
            SubjectId = logoutContext.SubjectId,
            ServiceProviderIds = serviceProviders,
            CompletionUrl = completionUrl,
            RequestingServiceProvider = logoutContext.RequestingServiceProviderId
        };
        await RemoveNonSamlServiceProviders(sloData);
        // If nothing is left after filtering, the result is complete and no SLO data is stored.
        if (!sloData.ServiceProviderIds.Any())
        {
            logger.LogDebug("InitializeSlo:  No work to be done - no SAML service providers to notify for LogoutId '{LogoutId}'", logoutId);
            return SamlIterativeSloResult.Complete(completionUrl);
        }
        return await GenerateRequest(sloData, relayState);
    }
    
    /// <summary>
    /// A blank or unknown relay state returns completion with a null URL, so the caller gets no
    /// completion address.
    /// </summary>
    public async Task<SamlIterativeSloResult> GenerateNextSloRequest(string relayState)
    {
        if (string.IsNullOrWhiteSpace(relayState))
        {
            logger.LogWarning($"{nameof(GenerateNextSloRequest)}: No work to be done - RelayState is null.");
            return SamlIterativeSloResult.Complete(null);
        }
        var data = await persistedGrantService.GetSloData(relayState);
        if (data == null)
        {
            logger.LogWarning("GenerateNextSloRequest: No work to be done - SLO data not found for the given RelayState '{RelayState}'", relayState);
            return SamlIterativeSloResult.Complete(null);
        }
        // An empty stored list means every provider has been sent a request, so the saved
        // completion URL is returned.
        if (!data.ServiceProviderIds.Any())
        {
            logger.LogDebug("GenerateNextSloRequest: All Service Providers have been notified for RelayState '{RelayState}'. Completion url: {CompletionUrl}", relayState, data.CompletionUrl);
            return SamlIterativeSloResult.Complete(data.CompletionUrl);
        }
        return await GenerateRequest(data, relayState);
    }

    /// <summary>
    /// Takes the first remaining provider, and callers make sure the list is not empty. For
    /// example, with [A, B], the first call sends a request to A and stores [B]. The second call
    /// sends to B and stores an empty list. The next call to GenerateNextSloRequest returns
    /// completion.
    /// </summary>
    internal async Task<SamlIterativeSloResult> GenerateRequest(SamlIterativeSloData sloData, string relayState)
    {
        var firstServiceProviderId = sloData.ServiceProviderIds.FirstOrDefault();
        var serviceProvider = await serviceProviderStore.FindServiceProviderByEntityId(firstServiceProviderId);
        if (serviceProvider == null)
        {
            return HandleError($"Cannot generate SLO request as service provider could not be found: '{firstServiceProviderId}'. SLO RelayState: '{relayState}'");
        }
        // Picks one of the provider's single logout endpoints. Finding no endpoint is an error.
        var sloEndpoint = endpointService.GetSloEndpoint((IList<Cydetra.Saml.Models.Service>)serviceProvider.SingleLogoutServices);
        if (sloEndpoint == null)
        {
            return HandleError($"Cannot generate SLO request for service provider '{serviceProvider.EntityId}'. Unable to find SLO endpoint with a supported binding type. SLO RelayState: '{relayState}'");
        }
        GeneratedMessage generatedRequest;
        // The endpoint's binding URI selects the generator. All three bindings get the issuer,
        // destination, subject and relay state.
        if (sloEndpoint.Binding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect")
        {
            generatedRequest = await requestGenerator.CreateRedirectBindingRequest(new SamlSloRequestData
            {
                Issuer = new(pathConfiguration.IssuerUri),
                Destination = new(sloEndpoint.Location),
                Subject = sloData.SubjectId,
                RelayState = relayState
            });
        }
        else if (sloEndpoint.Binding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST")
        {
            generatedRequest = await requestGenerator.CreatePostBindingRequest(new SamlSloRequestData
            {
                Issuer = new(pathConfiguration.IssuerUri),
                Destination = new(sloEndpoint.Location),
                Subject = sloData.SubjectId,
                RelayState = relayState
            });
        }
        else if (sloEndpoint.Binding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact")
        {
            // The artifact binding also needs an ARS endpoint index of 0 and the destination
            // entity ID.
            generatedRequest = await requestGenerator.CreateArtifactBindingRequest(new SamlSloRequestData
            {
                Issuer = new(pathConfiguration.IssuerUri),
                Destination = new(sloEndpoint.Location),
                Subject = sloData.SubjectId,
                RelayState = relayState,
                IssuerArsEndpointIndex = 0,
                DestinationEntityId = new(serviceProvider.EntityId)
            });
        }
        else
        {
            return HandleError($"Cannot generate SLO request for service provider '{serviceProvider.EntityId}'. Unable to find SLO endpoint with a supported binding type. SLO RelayState: '{relayState}'");
        }
        // The provider is removed and the data stored only after a request is built. After an
        // error the stored list is left as it was and still starts with that provider.
        sloData.ServiceProviderIds.Remove(firstServiceProviderId);
        await persistedGrantService.StoreSloData(relayState, sloData);
        return SamlIterativeSloResult.NextRequest(generatedRequest);
    }

    /// <summary>
    /// Logs the message and returns it as an error result.
    /// </summary>
    private SamlIterativeSloResult HandleError(string error)
    {
        logger.LogError(error);
        return SamlIterativeSloResult.Error(error);
    }

    /// <summary>
    /// Subclasses must remove from request.ServiceProviderIds every ID that is not a SAML service
    /// provider. This runs before the emptiness check in InitializeSlo.
    /// </summary>
    public abstract Task RemoveNonSamlServiceProviders(SamlIterativeSloData request);
}
