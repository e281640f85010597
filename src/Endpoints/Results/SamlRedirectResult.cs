using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Cydetra.Saml.Endpoints.Results;

/// <summary>
/// Redirects the browser to a URL as given.
/// </summary>
internal class SamlRedirectResult : ISamlEndpointResult
{
    private readonly string url;

    public SamlRedirectResult(string url)
    {
        this.url = url ?? throw new ArgumentNullException(nameof(url));
    }

    public Task Execute(HttpContext context)
    {
        context.Response.Redirect(url);
        return Task.CompletedTask;
    }
}
