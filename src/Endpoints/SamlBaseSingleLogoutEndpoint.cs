/*
 * Handles SAML single logout on three exact sub-paths under the configured SAML endpoint. "slo"
 * receives logout messages, "slo/callback" builds sign-out URLs for a logout ID, and
 * "slo/complete" sends the final logout response back to the party that asked for logout. For an
 * incoming LogoutRequest, it validates the request, records the user's logout in the logout
 * message store, and persists the validated request through the persisted grant service.
 * Completion requests look the request up again in that same service and answer in the binding the
 * request named. Incoming LogoutResponses drive the iterative SLO sequence when iframes are off,
 * and artifacts are resolved first, then dispatched by their inner message type. Subclasses decide
 * what an end-session result looks like.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Endpoints.Results;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Logging;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Services.Models;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Endpoints;

#pragma warning disable CA1031
#pragma warning disable CA1062
#pragma warning disable CA1848

/// <summary>
/// The Handle* methods and CreateErrorResult are internal virtual. HandleArtifactResponse calls the
/// virtual HandleLogoutRequest and HandleLogoutResponse, so overrides also apply to messages that
/// arrive inside an artifact.
/// </summary>
internal abstract class SamlBaseSingleLogoutEndpoint : ISamlEndpointHandler
{
    private readonly ISamlSingleLogoutRequestValidator requestValidator;
    private readonly ISamlSingleLogoutIdpResponseValidator responseValidator;
    private readonly ISamlSingleLogoutResponseGenerator generator;
    private readonly ISamlPersistedGrantService persistedGrantService;
    private readonly ISamlUserSessionService userSessionService;
    private readonly ISamlSignOutUrlGenerationService signOutService;
    private readonly ISamlNameValueCollectionConverter nameValueCollectionConverter;
    private readonly ISamlIdentityServerLogoutMessageStore logoutMessageStore;
    private readonly ISamlPathConfiguration pathConfiguration;
    private readonly ISamlArtifactResolutionService artifactResolutionService;
    private readonly ISamlIterativeSloService iterativeSloService;
    private readonly SamlIdpOptions options;
    private readonly ILogger<ISamlEndpointHandler> logger;

    /// <summary>
    /// All thirteen dependencies are required and are checked for null here.
    /// </summary>
    protected SamlBaseSingleLogoutEndpoint(
        ISamlSingleLogoutRequestValidator requestValidator,
        ISamlSingleLogoutIdpResponseValidator responseValidator,
        ISamlSingleLogoutResponseGenerator generator,
        ISamlPersistedGrantService persistedGrantService,
        ISamlUserSessionService userSessionService,
        ISamlSignOutUrlGenerationService signOutService,
        ISamlArtifactResolutionService artifactResolutionService,
        ISamlNameValueCollectionConverter nameValueCollectionConverter,
        ISamlIdentityServerLogoutMessageStore logoutMessageStore,
        ISamlPathConfiguration pathConfiguration,
        ISamlIterativeSloService iterativeSloService,
        SamlIdpOptions options,
        ILogger<ISamlEndpointHandler> logger)
    {
        this.requestValidator = requestValidator ?? throw new ArgumentNullException(nameof(requestValidator));
        this.responseValidator = responseValidator ?? throw new ArgumentNullException(nameof(responseValidator));
        this.generator = generator ?? throw new ArgumentNullException(nameof(generator));
        this.persistedGrantService = persistedGrantService ?? throw new ArgumentNullException(nameof(persistedGrantService));
        this.userSessionService = userSessionService ?? throw new ArgumentNullException(nameof(userSessionService));
        this.signOutService = signOutService ?? throw new ArgumentNullException(nameof(signOutService));
        this.artifactResolutionService = artifactResolutionService ?? throw new ArgumentNullException(nameof(artifactResolutionService));
        this.nameValueCollectionConverter = nameValueCollectionConverter ?? throw new ArgumentNullException(nameof(nameValueCollectionConverter));
        this.logoutMessageStore = logoutMessageStore ?? throw new ArgumentNullException(nameof(logoutMessageStore));
        this.pathConfiguration = pathConfiguration ?? throw new ArgumentNullException(nameof(pathConfiguration));
        this.iterativeSloService = iterativeSloService ?? throw new ArgumentNullException(nameof(iterativeSloService));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ISamlEndpointResult> Process(HttpContext context)
    {
        // Paths are rebuilt on each request from options.SamlEndpoint with a leading and trailing
        // slash ensured, so an endpoint set to "saml" matches "/saml/slo". A path with an extra
        // trailing slash, such as "/saml/slo/", does not match.
        if (context.Request.Path == (options.SamlEndpoint.EnsureLeadingSlash().EnsureTrailingSlash() + "slo"))
        {
            return await ProcessSignout(context);
        }

        if (context.Request.Path == (options.SamlEndpoint.EnsureLeadingSlash().EnsureTrailingSlash() + "slo/callback"))
        {
            return await ProcessSignoutCallback(context);
        }

        if (context.Request.Path == (options.SamlEndpoint.EnsureLeadingSlash().EnsureTrailingSlash() + "slo/complete"))
        {
            return await ProcessSignoutCompletion(context);
        }

        // Any other path routed to this handler gets 404.
        logger.LogWarning("Invalid request path to SAML SLO endpoint");
        return new SamlStatusCodeResult(HttpStatusCode.NotFound);
    }

    private async Task<ISamlEndpointResult> ProcessSignout(HttpContext context)
    {
        logger.LogDebug("Start SAML SLO request");
        string bindingType;
        NameValueCollection parameters;
        // GET means the HTTP-Redirect binding and reads the query string. POST means the HTTP-POST
        // binding and reads the form. The binding URN is passed on so the validators know how the
        // message arrived.
        if (context.Request.Method == HttpMethods.Get)
        {
            bindingType = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
            parameters = nameValueCollectionConverter.Convert(context.Request.Query);
        }
        else if (context.Request.Method == HttpMethods.Post)
        {
            bindingType = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
            parameters = nameValueCollectionConverter.Convert(context.Request.Form);
        }
        else
        {
            logger.LogWarning("Invalid HTTP method for SAML SLO endpoint.");
            return new SamlStatusCodeResult(HttpStatusCode.MethodNotAllowed);
        }

        // The user is null for an anonymous caller. It is fetched once before dispatch so every
        // handler sees the same principal. "anonymous" appears only in the log.
        ClaimsPrincipal user = await userSessionService.GetUser();
        logger.LogDebug("Processing SAML SLO message for {subjectId}", user?.GetSubjectId() ?? "anonymous");

        // Parameters are checked in the order SAMLRequest, SAMLResponse, SAMLart. If a request
        // carries more than one, the first one found decides the handler.
        if (parameters.Get("SAMLRequest") != null)
        {
            return await HandleLogoutRequest(parameters, bindingType, context.Request.GetEncodedUrl(), user);
        }

        if (parameters.Get("SAMLResponse") != null)
        {
            return await HandleLogoutResponse(parameters, bindingType, context.Request.GetEncodedUrl(), user);
        }

        if (parameters.Get("SAMLart") != null)
        {
            return await HandleArtifactResponse(parameters, context.Request.GetEncodedUrl(), user);
        }

        // A message with none of the three parameters is logged as a warning and still answered
        // with 200, not an error.
        logger.LogWarning("Unsupported SAML logout message type.");
        return new SamlStatusCodeResult(HttpStatusCode.OK);
    }

    private async Task<ISamlEndpointResult> ProcessSignoutCompletion(HttpContext context)
    {
        logger.LogDebug("Start SAML SLO completion request");
        NameValueCollection parameters;
        // Only GET is accepted here, because the completion data is read from the query string.
        if (context.Request.Method == HttpMethods.Get)
        {
            parameters = nameValueCollectionConverter.Convert(context.Request.Query);
        }
        else
        {
            logger.LogWarning("Invalid HTTP method for SAML SLO endpoint.");
            return new SamlStatusCodeResult(HttpStatusCode.MethodNotAllowed);
        }

        // The parameter name comes from options.UserInteraction.RequestIdParameter. Its value is
        // looked up in the persisted grant service, the same service HandleLogoutRequest stores
        // validated requests into.
        string requestId = parameters.Get(options.UserInteraction.RequestIdParameter);
        if (requestId is null)
        {
            return CreateErrorResult("Logout completion request validation failed - missing request ID", logError: true, request: null, error: "Request validation failed", errorDescription: "Missing request ID");
        }

        ValidatedSamlMessage request = await persistedGrantService.GetRequest(requestId);
        if (request is null)
        {
            return CreateErrorResult("Logout completion request validation failed - invalid request ID", logError: true, request: null, error: "Request validation failed", errorDescription: "Invalid request ID");
        }

        // Without a response destination there is nowhere to send the logout response. This
        // failure passes the request so its details are logged.
        if (request.ResponseDestination is null)
        {
            return CreateErrorResult("Logout completion request validation failed - request missing response destination", logError: true, request: request, error: "Request validation failed", errorDescription: "Missing response destination");
        }

        GeneratedMessage generatedMessage;
        // The stored binding selects the generator method. Comparisons are exact, case-sensitive
        // string matches, and any other binding is rejected with an error naming it.
        if (request.ResponseDestination.Binding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST")
        {
            generatedMessage = await generator.CreatePostBindingResponse(request, pathConfiguration.IssuerUri);
        }
        else if (request.ResponseDestination.Binding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect")
        {
            generatedMessage = await generator.CreateRedirectBindingResponse(request, pathConfiguration.IssuerUri);
        }
        else if (request.ResponseDestination.Binding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact")
        {
            generatedMessage = await generator.CreateArtifactBindingResponse(request, pathConfiguration.IssuerUri, 0);
        }
        else
        {
            return CreateErrorResult("Logout completion request validation failed - unsupported response binding", logError: true, request: request, error: "Unsupported response binding", errorDescription: "Binding type of " + request.ResponseDestination.Binding + " is not supported");
        }

        // A null or failed generation is reported with the default server_error code. Because no
        // request is passed, the error result has a null location.
        if (generatedMessage is null || generatedMessage.IsError)
        {
            return CreateErrorResult(
                logMessage: "Failed to generate a logout response. Error: " + generatedMessage?.Error + ", Description: " + generatedMessage?.ErrorDescription,
                request: null);
        }

        // The generated message is delivered to the response destination's Location.
        return new SamlHttpResult(generatedMessage, request.ResponseDestination?.Location);
    }

    private async Task<ISamlEndpointResult> ProcessSignoutCallback(HttpContext context)
    {
        logger.LogDebug("Start SAML SLO callback request");
        NameValueCollection parameters;
        if (context.Request.Method == HttpMethods.Get)
        {
            parameters = nameValueCollectionConverter.Convert(context.Request.Query);
        }
        else
        {
            logger.LogWarning("Invalid HTTP method for SAML SLO endpoint.");
            return new SamlStatusCodeResult(HttpStatusCode.MethodNotAllowed);
        }

        // The parameter name is fixed as "logoutId". Its value is passed unchanged to the sign-out
        // URL service, and the resulting URLs are rendered by the callback result.
        string logoutId = parameters.Get("logoutId");
        if (logoutId is null)
        {
            return CreateErrorResult("Logout callback request validation failed - missing logout ID", logError: true, request: null, error: "Request validation failed", errorDescription: "Missing logout ID");
        }

        var urls = await signOutService.GenerateSloUrls(logoutId);
        return new SamlEndSessionCallbackResult(urls);
    }

    /// <summary>
    /// The order matters: validate, reject an anonymous user, store the logout message, then
    /// persist the request. Validation failures go through CreateBackwardsCompatibleErrorResult, so
    /// RequireValidSamlLogoutRequests decides whether the requester gets a SAML error or an
    /// end-session error.
    /// </summary>
    internal virtual async Task<ISamlEndpointResult> HandleLogoutRequest(
        NameValueCollection parameters,
        string bindingType,
        string rawUrl,
        ClaimsPrincipal user)
    {
        SamlValidationResult validationResult = await requestValidator.Validate(
            parameters,
            bindingType,
            rawUrl,
            pathConfiguration.RootUrl,
            pathConfiguration.IssuerUri,
            user);

        ValidatedSamlMessage validatedMessage = validationResult.ValidatedMessage;
        if (validationResult.IsError)
        {
            return CreateBackwardsCompatibleErrorResult(
                "Request validation failed",
                validatedMessage,
                validationResult.Error,
                validationResult.ErrorDescription,
                logError: true);
        }

        // An unauthenticated user can pass validation but still ends with an end-session error
        // result. Nothing is stored in that case.
        if (user is null)
        {
            logger.LogError($"User is unauthenticated\n{new ValidatedSamlMessageLog(validationResult.ValidatedMessage)}");
            return CreateEndSessionResult(true, "Logout request received for an incorrect or unauthenticated user", "user is anonymous");
        }

        // Store receives the client from the validated message and the current user. Its LogoutId
        // is returned in the result together with the persisted request ID.
        SamlLogoutMessageStoreResult logoutStoreResult = await logoutMessageStore.Store(validatedMessage.Client, user);
        if (logoutStoreResult.IsError)
        {
            return CreateBackwardsCompatibleErrorResult(
                "Failed to validate and store IdentityServer logout request",
                validatedMessage,
                logoutStoreResult.ErrorMessage,
                logoutStoreResult.ErrorDescription,
                logError: true);
        }

        // The request is persisted only after the logout message is stored, so a failed store
        // leaves no persisted request for a later completion to find.
        string id = await persistedGrantService.StoreRequest(validationResult.ValidatedMessage);
        
        return new SamlSingleLogoutResult(id, logoutStoreResult.LogoutId);
    }

    /// <summary>
    /// An invalid response always produces a SAML error result, whatever
    /// RequireValidSamlLogoutRequests says, because this path calls CreateErrorResult directly.
    /// </summary>
    internal virtual async Task<ISamlEndpointResult> HandleLogoutResponse(
        NameValueCollection parameters,
        string bindingType,
        string rawUrl,
        ClaimsPrincipal user)
    {
        SamlValidationResult responseValidationResult = await responseValidator.Validate(
            parameters,
            bindingType,
            rawUrl,
            pathConfiguration.RootUrl,
            pathConfiguration.IssuerUri,
            user);

        if (responseValidationResult.IsError)
        {
            // The null-conditional chain lets this warning print an empty issuer when validation
            // failed before a message or issuer was available.
            logger.LogWarning("Received an invalid SLO response from " + responseValidationResult.ValidatedMessage?.Message?.Issuer?.Id + ".");
            return CreateErrorResult(
                "Logout response validation failed",
                error: responseValidationResult.Error,
                errorDescription: responseValidationResult.ErrorDescription,
                logError: true);
        }

        // With iframes in use, this response just ends with 200. Without them, RelayState ties
        // this response to the next step of the iterative sequence.
        if (!options.UseIFramesForSlo)
        {
            string relayState = responseValidationResult.ValidatedMessage.RelayState;
            // A response with no RelayState cannot be tied to a sequence, so it falls through to
            // the final 200.
            if (!string.IsNullOrWhiteSpace(relayState))
            {
                SamlIterativeSloResult iterativeSloResult = await iterativeSloService.GenerateNextSloRequest(relayState);
                if (iterativeSloResult.IsError)
                {
                    return CreateErrorResult("Failed to create iterative SLO request: " + iterativeSloResult.ErrorMessage, logError: true);
                }

                // There are three outcomes. An error gives an error result. A complete sequence
                // redirects to its completion URL, or returns 200 when there is none. Otherwise
                // the next SLO request is sent on.
                if (iterativeSloResult.IsSloComplete)
                {
                    string completionUrl = iterativeSloResult.CompletionUrl;
                    if (string.IsNullOrWhiteSpace(completionUrl))
                    {
                        // Nothing to do, nowhere to send the user
                        logger.LogWarning("Iterative SLO complete without completion URL. No work to be done. Returning 200.");
                        return new SamlStatusCodeResult(HttpStatusCode.OK);
                    }
                    else
                    {
                        logger.LogDebug("Iterative SLO complete. Redirecting to '" + completionUrl + "'");
                        return new SamlRedirectResult(completionUrl);
                    }
                }
                else
                {
                    GeneratedMessage nextRequest = iterativeSloResult.NextSloRequest;
                    if (nextRequest is null || nextRequest.IsError)
                    {
                        return CreateErrorResult("Failed to create Iterative SLO request: " + nextRequest?.Error, logError: true);
                    }
                    // The next request is delivered to the Destination URI held in its own
                    // message.
                    return new SamlHttpResult(nextRequest, nextRequest?.Message.Destination.OriginalString);
                }
            }
        }

        return new SamlStatusCodeResult(HttpStatusCode.OK);
    }

    /// <summary>
    /// The SAMLart value is resolved with the issuer URI through the artifact resolution service.
    /// This fails unless both a parsed message and non-blank raw XML come back.
    /// </summary>
    internal virtual async Task<ISamlEndpointResult> HandleArtifactResponse(
        NameValueCollection parameters,
        string rawUrl,
        ClaimsPrincipal user)
    {
        string artifact = parameters.Get("SAMLart");
        if (string.IsNullOrWhiteSpace(artifact))
        {
            return CreateErrorResult("Missing artifact parameter", logError: true);
        }

        ValidatedSamlMessage artifactResponse = await artifactResolutionService.ResolveArtifact(artifact, pathConfiguration.IssuerUri);
        if (artifactResponse?.Message is null || string.IsNullOrWhiteSpace(artifactResponse.RawSamlMessage))
        {
            return CreateErrorResult("Failed to resolve artifact", logError: true);
        }

        // The raw ArtifactResponse XML is added to the caller's parameter collection, so the
        // handlers called next receive it under "ArtifactResponse" next to the original SAMLart.
        parameters.Add("ArtifactResponse", artifactResponse.RawSamlMessage);

        // the artifact is just a container, so resolve the actual message type and use the parseParams func which matches the specified message type
        string bindingType = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact";

        ISamlEndpointResult result;
        // Only SamlArtifactResponse messages are dispatched. The inner type must be exactly
        // "LogoutRequest" or "LogoutResponse", and both are handled with the HTTP-Artifact binding
        // URN.
        if (artifactResponse.Message is SamlArtifactResponse resolvedResponse)
        {
            switch (resolvedResponse.SamlMessageType)
            {
                case "LogoutRequest":
                    result = await HandleLogoutRequest(parameters, bindingType, rawUrl, user);
                    break;
                case "LogoutResponse":
                    result = await HandleLogoutResponse(parameters, bindingType, rawUrl, user);
                    break;
                default:
                    result = CreateErrorResult($"Unsupported inner ArtifactResponse message type '{resolvedResponse.SamlMessageType}'.", logError: true);
                    break;
            }
        }
        else
        {
            result = CreateErrorResult("Invalid artifact response message type", logError: true);
        }

        return result;
    }

    /// <summary>
    /// When options.RequireValidSamlLogoutRequests is set, this defers to CreateErrorResult.
    /// Otherwise it logs the same way and lets the subclass end the session with an error result
    /// instead of sending a SAML error.
    /// </summary>
    private ISamlEndpointResult CreateBackwardsCompatibleErrorResult(
        string logMessage,
        ValidatedSamlMessage request = null,
        string error = "server_error",
        string errorDescription = null,
        bool logError = true)
    {
        if (options.RequireValidSamlLogoutRequests)
        {
            return CreateErrorResult(logMessage, request, error, errorDescription, logError);
        }

        if (logError)
        {
            logger.LogError(logMessage);
        }

        // When a request is given, a second entry repeats the log message with the message
        // details.
        if (request is not null)
        {
            logger.LogError($"{logMessage}\n{new ValidatedSamlMessageLog(request)}");
        }

        return CreateEndSessionResult(true, error, errorDescription);
    }

    /// <summary>
    /// Builds an error message with only Error and ErrorDescription set. It is sent to the
    /// request's response destination Location, or null when there is no request or no destination.
    /// </summary>
    internal virtual ISamlEndpointResult CreateErrorResult(
        string logMessage,
        ValidatedSamlMessage request = null,
        string error = "server_error",
        string errorDescription = null,
        bool logError = true)
    {
        if (logError)
        {
            logger.LogError(logMessage);
        }

        if (request is not null)
        {
            logger.LogError($"{logMessage}\n{new ValidatedSamlMessageLog(request)}");
        }

        // Unless the caller overrides it, the error code is server_error and the description is
        // null.
        GeneratedPostMessage errorMessage = new GeneratedPostMessage
        {
            Error = error,
            ErrorDescription = errorDescription,
        };
        
        return new SamlHttpResult(errorMessage, request?.ResponseDestination?.Location);
    }

    /// <summary>
    /// Subclasses decide what ending a session looks like. Every call in this class passes true for
    /// isError.
    /// </summary>
    protected abstract ISamlEndpointResult CreateEndSessionResult(bool isError, string error, string errorDescription);
}
