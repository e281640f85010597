using System;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Endpoints.Results;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Endpoints;

/// <summary>
/// The SLO endpoint of this identity provider: a logout that cannot be answered directly still
/// ends at the host's logout page, so the user's session ends there.
/// </summary>
internal class SamlSingleLogoutEndpoint : SamlBaseSingleLogoutEndpoint
{
    private readonly SamlIdpOptions options;

    public SamlSingleLogoutEndpoint(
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
        : base(
            requestValidator,
            responseValidator,
            generator,
            persistedGrantService,
            userSessionService,
            signOutService,
            artifactResolutionService,
            nameValueCollectionConverter,
            logoutMessageStore,
            pathConfiguration,
            iterativeSloService,
            options,
            logger)
    {
        this.options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Sends the browser to the host's logout page; on error the error and its description go along
    /// in the query, so the page can show them while it still signs the user out.
    /// </summary>
    protected override ISamlEndpointResult CreateEndSessionResult(bool isError, string error, string errorDescription)
    {
        string url = options.UserInteraction.LogoutUrl;
        if (isError)
        {
            // A query value cannot be null, so a missing one is left out.
            if (error != null)
            {
                url = url.AddQueryString("error", error);
            }

            if (errorDescription != null)
            {
                url = url.AddQueryString("errorDescription", errorDescription);
            }
        }

        return new SamlRedirectResult(url);
    }
}
