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
using Cydetra.Saml.Events;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Logging;
using Cydetra.Saml.Services;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Endpoints;

/// <summary>
/// Routes the two SSO paths under the configured SAML endpoint: an AuthnRequest arrives at sso and
/// is answered at once or, when the user must log in first, at sso/login once the host's login page
/// sends the user back.
/// </summary>
internal class SamlSingleSignOnEndpoint : ISamlEndpointHandler
{
    private const string RedirectBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
    private const string PostBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
    private const string ArtifactBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact";

    private readonly ISamlSingleSignOnRequestValidator requestValidator;
    private readonly ISamlSingleSignOnInteractionGenerator interactionGenerator;
    private readonly ISamlSingleSignOnResponseGenerator responseGenerator;
    private readonly ISamlPersistedGrantService persistedGrantService;
    private readonly ISamlUserSessionService userSessionService;
    private readonly ISamlArtifactResolutionService artifactResolutionService;
    private readonly ISamlNameValueCollectionConverter nameValueCollectionConverter;
    private readonly ISamlEventService eventService;
    private readonly ISamlPathConfiguration pathConfiguration;
    private readonly SamlIdpOptions options;
    private readonly ILogger<SamlSingleSignOnEndpoint> logger;

    public SamlSingleSignOnEndpoint(
        ISamlSingleSignOnRequestValidator requestValidator,
        ISamlSingleSignOnInteractionGenerator interactionGenerator,
        ISamlSingleSignOnResponseGenerator responseGenerator,
        ISamlPersistedGrantService persistedGrantService,
        ISamlUserSessionService userSessionService,
        ISamlArtifactResolutionService artifactResolutionService,
        ISamlNameValueCollectionConverter nameValueCollectionConverter,
        ISamlEventService eventService,
        ISamlPathConfiguration pathConfiguration,
        SamlIdpOptions options,
        ILogger<SamlSingleSignOnEndpoint> logger)
    {
        this.requestValidator = requestValidator ?? throw new ArgumentNullException(nameof(requestValidator));
        this.interactionGenerator = interactionGenerator ?? throw new ArgumentNullException(nameof(interactionGenerator));
        this.responseGenerator = responseGenerator ?? throw new ArgumentNullException(nameof(responseGenerator));
        this.persistedGrantService = persistedGrantService ?? throw new ArgumentNullException(nameof(persistedGrantService));
        this.userSessionService = userSessionService ?? throw new ArgumentNullException(nameof(userSessionService));
        this.artifactResolutionService = artifactResolutionService ?? throw new ArgumentNullException(nameof(artifactResolutionService));
        this.nameValueCollectionConverter = nameValueCollectionConverter ?? throw new ArgumentNullException(nameof(nameValueCollectionConverter));
        this.eventService = eventService ?? throw new ArgumentNullException(nameof(eventService));
        this.pathConfiguration = pathConfiguration ?? throw new ArgumentNullException(nameof(pathConfiguration));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ISamlEndpointResult> Process(HttpContext context)
    {
        // Normalised as in the SLO endpoint, so "x", "/x" and "x/" all give "/x/sso"; the router
        // sends every path below sso here, and anything but these two is not found.
        string endpointPath = options.SamlEndpoint.EnsureLeadingSlash().EnsureTrailingSlash();
        if (context.Request.Path == (endpointPath + "sso"))
        {
            return await ProcessSignOn(context);
        }

        if (context.Request.Path == (endpointPath + "sso/login"))
        {
            return await ProcessLoginCallback(context);
        }

        logger.LogWarning("Invalid request path to SAML SSO endpoint");
        return new SamlStatusCodeResult(HttpStatusCode.NotFound);
    }

    private async Task<ISamlEndpointResult> ProcessSignOn(HttpContext context)
    {
        logger.LogDebug("Start SAML SSO request");
        string bindingType;
        NameValueCollection parameters;
        // GET carries the message in the query string (Redirect binding), POST in the form (POST
        // binding); the binding chosen here is what the validators decode and check against.
        if (context.Request.Method == HttpMethods.Get)
        {
            bindingType = RedirectBinding;
            parameters = nameValueCollectionConverter.Convert(context.Request.Query);
        }
        else if (context.Request.Method == HttpMethods.Post)
        {
            bindingType = PostBinding;
            parameters = nameValueCollectionConverter.Convert(context.Request.Form);
        }
        else
        {
            logger.LogWarning("Invalid HTTP method for SAML SSO endpoint.");
            return new SamlStatusCodeResult(HttpStatusCode.MethodNotAllowed);
        }

        // With the artifact binding the browser brings only a reference; the AuthnRequest itself is
        // fetched from the service provider's artifact resolution service over the back channel.
        if (parameters.Get("SAMLRequest") is null)
        {
            string artifact = parameters.Get("SAMLart");
            if (string.IsNullOrWhiteSpace(artifact))
            {
                return await CreateErrorResult("SAML SSO request carries neither SAMLRequest nor SAMLart", error: "Request validation failed", errorDescription: "Missing SAMLRequest or SAMLart parameter");
            }

            // Null when the artifact could not be resolved; the resolution service logs why.
            ValidatedSamlMessage artifactResponse = await artifactResolutionService.ResolveArtifact(artifact, pathConfiguration.IssuerUri);
            if (artifactResponse is null)
            {
                return await CreateErrorResult("Failed to resolve artifact", error: "Request validation failed", errorDescription: "Unable to resolve artifact");
            }

            // Read by the validators from the same collection, as for the SLO endpoint.
            parameters.Add("ArtifactResponse", artifactResponse.RawSamlMessage);
            bindingType = ArtifactBinding;
        }

        // The user may be null when no session exists; the interaction generator then asks for a
        // login.
        ClaimsPrincipal user = await userSessionService.GetUser();
        logger.LogDebug("Processing SAML SSO request for {subjectId}", user?.GetSubjectId() ?? "anonymous");

        SamlValidationResult validationResult = await requestValidator.Validate(
            parameters,
            bindingType,
            context.Request.GetEncodedUrl(),
            pathConfiguration.RootUrl,
            pathConfiguration.IssuerUri,
            user);

        ValidatedSamlMessage request = validationResult.ValidatedMessage;
        if (validationResult.IsError)
        {
            return await CreateErrorResult("SAML SSO request validation failed", request, validationResult.Error, validationResult.ErrorDescription);
        }

        SamlInteractionResponse interaction = await interactionGenerator.ProcessInteraction(request);
        if (interaction.IsError)
        {
            return await CreateErrorResult("SAML SSO interaction failed", request, interaction.ErrorMessage, interaction.ErrorDescription);
        }

        if (interaction.IsLogin)
        {
            // Kept until the user comes back from the login page to sso/login with this ID.
            string requestId = await persistedGrantService.StoreRequest(request);
            logger.LogDebug("User must log in; SAML SSO request stored as {requestId}", requestId);
            return CreateLoginResult(requestId);
        }

        return await CreateSignOnResponse(request);
    }

    private async Task<ISamlEndpointResult> ProcessLoginCallback(HttpContext context)
    {
        logger.LogDebug("Start SAML SSO login callback request");
        if (context.Request.Method != HttpMethods.Get)
        {
            logger.LogWarning("Invalid HTTP method for SAML SSO endpoint.");
            return new SamlStatusCodeResult(HttpStatusCode.MethodNotAllowed);
        }

        // The parameter name comes from options, so it matches the name CreateLoginResult used.
        string requestId = context.Request.Query[options.UserInteraction.RequestIdParameter];
        if (requestId is null)
        {
            return await CreateErrorResult("SAML SSO login callback failed - missing request ID", error: "Request validation failed", errorDescription: "Missing request ID");
        }

        // An unknown or expired ID, or one that holds another kind of grant, comes back null.
        ValidatedSamlMessage request = await persistedGrantService.GetRequest(requestId);
        if (request is null)
        {
            return await CreateErrorResult("SAML SSO login callback failed - invalid request ID", error: "Request validation failed", errorDescription: "Invalid request ID");
        }

        // Looked up again from the stores when the request is loaded: a service provider or client
        // removed since the request was stored comes back null.
        if (request.ServiceProvider is null || request.Client is null)
        {
            return await CreateErrorResult("SAML SSO login callback failed - unknown service provider", request, "Invalid Service Provider", "Unrecognized SAML service provider");
        }

        // The stored grant does not keep a user: the subject is whoever is signed in now. The same
        // interaction check as at sso decides whether that is enough (ForceAuthn is not checked
        // again here, since the user has just logged in); none sends the user to log in again.
        request.Subject = await userSessionService.GetUser();
        SamlInteractionResponse interaction = await interactionGenerator.ProcessInteraction(request);
        if (interaction.IsError)
        {
            return await CreateErrorResult("SAML SSO interaction failed", request, interaction.ErrorMessage, interaction.ErrorDescription);
        }

        if (interaction.IsLogin)
        {
            return CreateLoginResult(requestId);
        }

        return await CreateSignOnResponse(request);
    }

    /// <summary>
    /// Sends the user to the host's login page with a return URL to sso/login that names the stored
    /// request.
    /// </summary>
    private ISamlEndpointResult CreateLoginResult(string requestId)
    {
        // Local and ending in sso/login, the form SamlReturnUrlParser accepts, so the host's login
        // page can look the request up through the interaction service.
        string returnUrl = pathConfiguration.RootPath.RemoveTrailingSlash()
                           + options.SamlEndpoint.EnsureLeadingSlash().EnsureTrailingSlash() + "sso/login";
        returnUrl = returnUrl.AddQueryString(options.UserInteraction.RequestIdParameter, requestId);

        return new SamlRedirectResult(options.UserInteraction.LoginUrl.AddQueryString(options.UserInteraction.LoginReturnUrlParameter, returnUrl));
    }

    /// <summary>
    /// Answers the service provider in the binding of the ACS chosen during validation, adds it to
    /// the user's session and reports the issued response.
    /// </summary>
    private async Task<ISamlEndpointResult> CreateSignOnResponse(ValidatedSamlMessage request)
    {
        // Validation chose the ACS among those with a Redirect, POST or Artifact binding.
        GeneratedMessage generatedMessage = request.ResponseDestination.Binding switch
        {
            PostBinding => await responseGenerator.CreatePostBindingResponse(request, pathConfiguration.IssuerUri),
            RedirectBinding => await responseGenerator.CreateRedirectBindingResponse(request, pathConfiguration.IssuerUri),
            // The metadata publishes the artifact resolution service at index 0.
            _ => await responseGenerator.CreateArtifactBindingResponse(request, pathConfiguration.IssuerUri, 0)
        };

        if (generatedMessage.IsError)
        {
            return await CreateErrorResult(
                $"Failed to generate a SAML SSO response\n{new SingleSignOnResponseLog(request, generatedMessage)}",
                request,
                generatedMessage.Error,
                generatedMessage.ErrorDescription);
        }

        // Added before the response is sent, so a later single logout includes this service
        // provider.
        await userSessionService.AddServiceProvider(request.ServiceProvider.EntityId);

        logger.LogDebug($"SAML SSO response generated\n{new SingleSignOnResponseLog(request, generatedMessage)}");
        await eventService.RaiseAsync(new SamlTokenIssuedSuccessEvent(request));

        // The response goes to the ACS chosen when the request was validated.
        return new SamlHttpResult(generatedMessage, request.ResponseDestination.Location);
    }

    /// <summary>
    /// Reports the failure and shows it on the host's error page; every failed sign-on raises the
    /// failure event, including those rejected before a message was validated.
    /// </summary>
    private async Task<ISamlEndpointResult> CreateErrorResult(
        string logMessage,
        ValidatedSamlMessage request = null,
        string error = "server_error",
        string errorDescription = null)
    {
        logger.LogError(request is null ? logMessage : $"{logMessage}\n{new ValidatedSamlMessageLog(request)}");

        await eventService.RaiseAsync(new SamlTokenIssuedFailureEvent(request, error, errorDescription));

        GeneratedPostMessage errorMessage = new GeneratedPostMessage
        {
            Error = error,
            ErrorDescription = errorDescription,
        };

        // An error message goes to the host's error page whatever the destination.
        return new SamlHttpResult(errorMessage, request?.ResponseDestination?.Location);
    }
}
