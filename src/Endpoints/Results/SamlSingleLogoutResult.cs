using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Extensions;

namespace Cydetra.Saml.Endpoints.Results;

/// <summary>
/// Sends the browser to the host's logout page with the logout ID and the ID of the stored logout
/// request, so the page can sign the user out and then come back to slo/complete.
/// </summary>
internal class SamlSingleLogoutResult : ISamlEndpointResult
{
    private readonly string requestId;
    private readonly string logoutId;

    public SamlSingleLogoutResult(string requestId, string logoutId)
    {
        this.requestId = requestId ?? throw new ArgumentNullException(nameof(requestId));
        this.logoutId = logoutId ?? throw new ArgumentNullException(nameof(logoutId));
    }

    public Task Execute(HttpContext context)
    {
        var options = context.RequestServices.GetRequiredService<SamlIdpOptions>();
        var url = options.UserInteraction.LogoutUrl
            .AddQueryString(options.UserInteraction.LogoutIdParameter, logoutId)
            .AddQueryString(options.UserInteraction.RequestIdParameter, requestId);

        context.Response.Redirect(url);
        return Task.CompletedTask;
    }
}
