using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Cydetra.Saml.Generators;

/// <summary>
/// A message sent by the HTTP-Redirect binding: the browser is redirected to the destination with
/// the message in the query string.
/// </summary>
public class GeneratedRedirectMessage : GeneratedMessage
{
    /// <summary>
    /// The encoded query string (message, relay state and signature), without a leading '?'.
    /// </summary>
    public string QueryString { get; set; }

    public override Task SetResponse(HttpContext context, string destination)
    {
        // An endpoint may already carry its own query parameters; the message's are appended to them.
        var separator = destination.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        context.Response.Redirect(destination + separator + QueryString);
        return Task.CompletedTask;
    }
}
