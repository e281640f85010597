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
        : this((int)statusCode)
    {
    }

    public SamlStatusCodeResult(int statusCode)
    {
        this.statusCode = statusCode;
    }

    public Task Execute(HttpContext context)
    {
        context.Response.StatusCode = statusCode;
        return Task.CompletedTask;
    }
}
