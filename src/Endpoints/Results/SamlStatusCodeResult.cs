using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Cydetra.Saml.Endpoints.Results;

/// <summary>
/// Answers with a status code and no body.
/// </summary>
internal class SamlStatusCodeResult : ISamlEndpointResult
{
    private readonly int statusCode;

    public SamlStatusCodeResult(HttpStatusCode statusCode)
    {
        this.statusCode = (int)statusCode;
    }

    public Task Execute(HttpContext context)
    {
        context.Response.StatusCode = statusCode;
        return Task.CompletedTask;
    }
}
