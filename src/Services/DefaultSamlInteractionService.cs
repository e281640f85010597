/*
 * Implements the SAML interaction service that login and logout pages call. For sign-in it loads a
 * request context, either by parsing a recognised return URL or by looking up a stored request.
 * For IdP-initiated SSO, CreateIdpInitiatedSsoResponse checks the user session, client, service
 * provider and ACS endpoint, and then builds a response for the endpoint's binding.
 * ExecuteIdpInitiatedSso must then be given that response: it records the service provider in the
 * user session and writes the response. Logout runs in one of two modes set by UseIFramesForSlo.
 * GetSamlSignOutFrameUrl works only when the option is true, and ExecuteIterativeSlo only when it
 * is false, handing each step to the iterative SLO service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Generators.Models;
using Cydetra.Saml.Hosting;
using Cydetra.Saml.Models;
using Cydetra.Saml.Stores;
using Microsoft.AspNetCore.Http;
using Cydetra.Saml.Exceptions;
using Cydetra.Saml.Events;
using Cydetra.Saml.Services.Models;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Services;

/// <summary>
/// This default implementation of the SAML interaction service is only dependent on the
/// ISamlPersistedGrantService, which means it doesn't need to be hosted in IdentityServer
/// or have access to the user's session, but it interacts with the SAML user login and
/// logout pages to provide a complete user experience.
/// </summary>
public class DefaultSamlInteractionService(
    ISamlPersistedGrantService persistedGrantService,
    ISamlEndpointService endpointService,
    IServiceProviderStore serviceProviderStore,
    ISamlSingleSignOnResponseGenerator responseGenerator,
    ISamlUserSessionService userSessionService,
    ISamlClientStore clientStore,
    IMemoryCache cache,
    ISamlReturnUrlParser returnUrlParser,
    ISamlPathConfiguration pathConfiguration,
    ISamlEventService eventService,
    ISamlIterativeSloService iterativeSloService,
    SamlIdpOptions options,
    ILogger<ISamlInteractionService> logger)
    : ISamlInteractionService
{
    /// <summary>
    /// Every dependency is null-checked once, at construction, so no method below checks its own
    /// fields.
    /// </summary>
    private readonly ISamlPersistedGrantService persistedGrantService = persistedGrantService ?? throw new ArgumentNullException(nameof(persistedGrantService));
    private readonly ISamlEndpointService endpointService = endpointService ?? throw new ArgumentNullException(nameof(endpointService));
    private readonly IServiceProviderStore serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException(nameof(serviceProviderStore));
    private readonly ISamlSingleSignOnResponseGenerator responseGenerator = responseGenerator ?? throw new ArgumentNullException(nameof(responseGenerator));
    private readonly ISamlUserSessionService userSessionService = userSessionService ?? throw new ArgumentNullException(nameof(userSessionService));
    private readonly ISamlClientStore clientStore = clientStore ?? throw new ArgumentNullException(nameof(clientStore));
    private readonly IMemoryCache cache = cache ?? throw new ArgumentNullException(nameof(cache));
    private readonly SamlIdpOptions options = options ?? throw new ArgumentNullException(nameof(options));
    private readonly ISamlReturnUrlParser returnUrlParser = returnUrlParser ?? throw new ArgumentNullException(nameof(returnUrlParser));
    private readonly ISamlEventService eventService = eventService ?? throw new ArgumentNullException(nameof(eventService));
    private readonly ISamlIterativeSloService iterativeSloService = iterativeSloService ?? throw new ArgumentNullException(nameof(iterativeSloService));
    private readonly ISamlPathConfiguration pathConfiguration = pathConfiguration ?? throw new ArgumentNullException(nameof(pathConfiguration));
    private readonly ILogger<ISamlInteractionService> logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Returns a task whose result is null for a null or blank argument rather than throwing.
    /// </summary>
    public Task<ValidatedSamlMessage> GetRequestContext(string? returnUrl)
    {
        if (string.IsNullOrWhiteSpace(returnUrl))
        {
            return Task.FromResult<ValidatedSamlMessage>(null!);
        }
        // A return URL the parser recognises carries the whole request. Any other non-blank value
        // is taken to be a request ID and looked up in the persisted grant store.
        if (returnUrlParser.IsValidReturnUrl(returnUrl))
        {
            // Parse the returnUrl into a populated ValidatedSamlMessage object i.e. Don't rely on this data populated in
            // storage.
            return returnUrlParser.ParseIntoValidatedRequest(returnUrl);
        }
        return persistedGrantService.GetRequest(returnUrl); // returnUrl is a requestId
    }

    /// <summary>
    /// The logout ID goes to the grant store unchecked, so a null ID is handled by that store.
    /// </summary>
    public Task<ValidatedSamlMessage> GetLogoutContext(string? logoutId)
    {
        return persistedGrantService.GetRequest(logoutId);
    }

    /// <summary>
    /// Builds RootPath and SamlEndpoint, each passed through EnsureTrailingSlash, then
    /// "slo/complete", and adds the logout ID under the query parameter named by
    /// UserInteraction.RequestIdParameter.
    /// </summary>
    public Task<string> GetLogoutCompletionUrl(string logoutId)
    {
        if (logoutId == null)
        {
            throw new ArgumentNullException(nameof(logoutId));
        }
        var url = pathConfiguration.RootPath.EnsureTrailingSlash() + 
                  options.SamlEndpoint.EnsureTrailingSlash() + "slo/complete";
        url = url.AddQueryString(options.UserInteraction.RequestIdParameter, logoutId);
        return Task.FromResult(url);
    }

    /// <summary>
    /// A null logout ID returns null before any other check, while a null request or disabled
    /// iframe mode throws. The result is null unless at least one listed ID belongs to a known SAML
    /// service provider.
    /// </summary>
    public async Task<string> GetSamlSignOutFrameUrl(string logoutId, ISamlLogoutRequest request)
    {
        if (logoutId == null)
        {
            return null!;
        }
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        if (!options.UseIFramesForSlo)
        {
            throw new InvalidOperationException("UseIFramesForSlo must be set to true");
        }
        // Are there any SP's in the list?
        if (request.ServiceProviderIds == null || !request.ServiceProviderIds.Any())
        {
            return null!;
        }
        // Are any notifiable? These will be SAML SP clients
        var serviceProviderIds = request.ServiceProviderIds.ToList();
        // Each ID costs one store lookup. The loop stops at the first known provider, since the
        // callback URL does not depend on which provider matched.
        foreach (var serviceProviderId in serviceProviderIds)
        {
            if (await serviceProviderStore.FindServiceProviderByEntityId(serviceProviderId) != null)
            {
                var url = pathConfiguration.RootPath.EnsureTrailingSlash() + 
                          options.SamlEndpoint.EnsureTrailingSlash() + "slo/callback";
                // This URL carries the ID under the fixed name "logoutId", not under the
                // configured RequestIdParameter used by the completion URL.
                url = url.AddQueryString("logoutId", logoutId);
                return url;
            }
        }
        return null!;
    }
    
    public async Task<IEnumerable<ServiceProvider>> GetIdpInitiatedSsoCompatibleServiceProviders()
    {
        var serviceProviders = await serviceProviderStore.GetIdpInitiatedCompatibleSsoServiceProviders();
        // Materialises the store's sequence so callers receive a list that is enumerated only
        // once.
        return serviceProviders.ToList();
    }

    public Task<GeneratedMessage?> CreateIdpInitiatedSsoResponse(string serviceProviderId)
    {
        return CreateIdpInitiatedSsoResponseInternal(serviceProviderId);
    }
    
    /// <summary>
    /// With this overload the relay state is required: a null or blank value throws instead of
    /// being ignored.
    /// </summary>
    public Task<GeneratedMessage?> CreateIdpInitiatedSsoResponse(string serviceProviderId, string relayState)
    {
        if (string.IsNullOrWhiteSpace(relayState))
        {
            throw new ArgumentNullException(nameof(relayState));
        }
        return CreateIdpInitiatedSsoResponseInternal(serviceProviderId, relayState: relayState);
    }
    
    /// <summary>
    /// The explicit ACS URL and binding are passed to the endpoint service, which uses them to
    /// choose among the provider's ACS endpoints.
    /// </summary>
    public Task<GeneratedMessage?> CreateIdpInitiatedSsoResponse(string serviceProviderId, Uri assertionConsumerServiceUrl, 
        string protocolBinding, string? relayState = null)
    {
        return CreateIdpInitiatedSsoResponseInternal(serviceProviderId, assertionConsumerServiceUrl, protocolBinding, relayState);
    }

    /// <summary>
    /// Checks run in a fixed order, and each failure throws its own exception type: blank ID, no
    /// signed-in user, unknown client, unknown service provider, IdP-initiated SSO disabled, no ACS
    /// endpoint, and finally an unsupported binding or a failed generation.
    /// </summary>
    internal async Task<GeneratedMessage?> CreateIdpInitiatedSsoResponseInternal(string serviceProviderId, 
        Uri? assertionConsumerServiceUrl = null, string? protocolBinding = null, string? relayState = null)
    {
        if (string.IsNullOrWhiteSpace(serviceProviderId))
        {
            throw new ArgumentNullException(nameof(serviceProviderId));
        }
        var subject = await userSessionService.GetUser();
        if (subject == null)
        {
            throw new SingleSignOnResponseGenerationException($"Initiate Idp SSO failed. No user session exists");
        }
        // The ID is first resolved as a client, and the service provider is then found by that
        // client's ClientId, so both records must exist.
        var client = await clientStore.FindClientById(serviceProviderId);
        if (client == null)
        {
            throw new SingleSignOnResponseGenerationException($"Initiate Idp SSO for serviceProviderId {serviceProviderId} failed. No matching Client found");
        }
        var serviceProvider = await serviceProviderStore.FindServiceProviderByEntityId(client.ClientId);
        if (serviceProvider == null)
        {
            throw new ServiceProviderNotFoundException($"Initiate Idp SSO for serviceProviderId {serviceProviderId} failed. No matching Service Provider found");
        }
        if (!serviceProvider.AllowIdpInitiatedSso)
        {
            throw new SamlNotSupportedException($"ServiceProvider {serviceProvider.EntityId} does not support Idp initiated Sso, set the AllowIdpInitiatedSso flag on ServiceProvider to enable this functionality");
        }
        // When the ACS URL and binding are null, the choice of endpoint is left to the endpoint
        // service's own selection over the provider's list.
        var acsEndpoint = endpointService.GetAcsEndpoint(
            (IList<Cydetra.Saml.Models.Service>)serviceProvider.AssertionConsumerServices,
            assertionConsumerServiceUrl, protocolBinding);
        if (acsEndpoint == null)
        {
            throw new AssertionConsumerServiceNotFoundException($"Initiate Idp SSO for failed. No matching ACS endpoint found for ServiceProvider {serviceProvider.EntityId}");
        }
        // The licence is verified after all lookups succeed but before any message is built.
        LicensingService.VerifyLicenseKey(options.Licensee, options.LicenseKey);
        var issuerUri = pathConfiguration.IssuerUri;
        // No inbound request exists in this flow, so a request message is built with a null Id and
        // the provider's entity ID as issuer.
        var request = new ValidatedSamlMessage
        {
            EntityId = serviceProvider.EntityId,
            Client = client,
            ServiceProvider = serviceProvider,
            ResponseDestination = acsEndpoint,
            Message = new SamlRequest
            {
                Id = null,
                Issuer = new(serviceProvider.EntityId)
            },
            Subject = subject,
        };
        // A blank relay state leaves the property unset instead of sending an empty value.
        if (!string.IsNullOrWhiteSpace(relayState))
        {
            request.RelayState = relayState;
        }
        GeneratedMessage response;
        // The ACS endpoint's binding URI selects the generator method. Any binding other than
        // HTTP-POST, HTTP-Redirect or HTTP-Artifact throws.
        switch (acsEndpoint.Binding) 
        {
            case "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST":
            {
                response = await responseGenerator.CreatePostBindingResponse(request, issuerUri);
                break;
            }
            case "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect":
            {
                response = await responseGenerator.CreateRedirectBindingResponse(request, issuerUri);
                break;
            }
            case "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact":
            {
                response = await responseGenerator.CreateArtifactBindingResponse(request, issuerUri);
                break;
            }
            default:
                throw new SamlNotSupportedException("Binding type not supported " + acsEndpoint.Binding);
        }
        // A null result and an error result are treated alike: the error details are logged and a
        // generator exception is thrown.
        if (response == null || response.IsError)
        {
            logger.LogError("Failed to generate IdP-initiated SSO response. Error: {ResponseError}, Description: {ResponseErrorDescription}", response?.Error, response?.ErrorDescription);
            throw new SamlMessageGeneratorException("Failed to generate IdP-initiated SSO response");
        }
        // ExecuteIdpInitiatedSso reads this value and adds it to the user session.
        response.DestinationEntityId = serviceProviderId;
        // Emit an event for consumers
        await eventService.RaiseAsync(new SamlTokenIssuedSuccessEvent(request));
        return response;
    }

    /// <summary>
    /// No need to do anything with the RelayState value here - the SAML request has already been parsed and populated.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="response"></param>
    /// <exception cref="ArgumentNullException"></exception>
    public async Task ExecuteIdpInitiatedSso(HttpContext context, GeneratedMessage response)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }
        if (response == null)
        {
            throw new ArgumentNullException(nameof(response));
        }
        // Records the service provider in the user session before writing the response, using the
        // entity ID set by CreateIdpInitiatedSsoResponseInternal.
        await userSessionService.AddServiceProvider(response.DestinationEntityId);
        // The response is sent to the destination held inside the generated message.
        await response.SetResponse(context, response.Message.Destination!.OriginalString);
    }

    /// <summary>
    /// This is expected to be called from the /slo/complete frame
    /// It is the responsibility of the consumer to ensure that there are active SAML SP clients in the logout list
    /// before redirecting here. Otherwise, they'll get a bad requestError.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="logoutId"></param>
    /// <param name="completionUrl"></param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="InvalidOperationException"></exception>
    public async Task ExecuteIterativeSlo(HttpContext context, string logoutId, string completionUrl)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }
        if (string.IsNullOrWhiteSpace(logoutId))
        {
            throw new ArgumentNullException(nameof(logoutId));
        }
        if (string.IsNullOrWhiteSpace(completionUrl))
        {
            throw new ArgumentNullException(nameof(completionUrl));
        }
        // Iterative SLO and iframe SLO exclude each other, so this path refuses to run when
        // iframes are enabled.
        if (options.UseIFramesForSlo)
        {
            throw new InvalidOperationException("UseIFramesForSlo is set to true");
        }
        // The SLO service loads the logout data, filters the service providers and either reports
        // completion or supplies the first logout request.
        var sloResult = await iterativeSloService.InitializeSlo(logoutId, completionUrl);
        if (sloResult.IsError)
        {
            // Nothing we can do at this point
            logger.LogError("Failed to initialize SAML SLO. {Error}", sloResult.ErrorMessage);
            throw new SamlMessageGeneratorException("Failed to initialize SAML SLO");
        }
        // Completion here means no SAML service provider was left to notify, so the browser goes
        // straight to the completion URL.
        if (sloResult.IsSloComplete)
        {
            logger.LogDebug("SLO is complete. Redirecting to '{CompletionUrl}'", sloResult.CompletionUrl);
            // There are no SP's to notify - we're done here.
            // We can redirect from here since we can't have any active SAML SP's at this point.
            // If there had been active SAML SP's, the user would have been redirected via the 
            // SamlInteractionService
            context.Response.Redirect(sloResult.CompletionUrl);
            return;
        }
        // Our job here is to post the next SLO Request.
        // The browser will then be redirected to the SAML SP
        var request = sloResult.NextSloRequest;
        // A missing next request counts as an error just like a generator error.
        if (request == null || request.IsError)
        {
            logger.LogError("Failed to generate request. {Error}, {ErrorDescription}", request?.Error, request?.ErrorDescription);
            throw new SamlMessageGeneratorException("Failed to generate request");
        }
        // Writes the next logout request to the browser, addressed to the destination inside the
        // request.
        await request.SetResponse(context, request.Message.Destination!.OriginalString);
    }
}
