using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Cydetra.Saml.Endpoints.Results;

/// <summary>
/// Answers with a status code and no body.
/// </summary>
internal class SamlStatusCodeResult : ISamlEndpointResult
{
    public int StatusCode { get; }

    public SamlStatusCodeResult(HttpStatusCode statusCode)
        : this((int)statusCode)
    {
    }

    public SamlStatusCodeResult(int statusCode)
    {
        this.StatusCode = statusCode;
    }

    public Task Execute(HttpContext context)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        context.Response.StatusCode = StatusCode;
        return Task.CompletedTask;
    }
}
