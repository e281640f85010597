using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Models;
using Cydetra.Saml.Stores;

namespace Cydetra.Saml.Endpoints.Results;

/// <summary>
/// Sends a generated message to the browser by its binding; an error goes to the host's error page
/// instead.
/// </summary>
internal class SamlHttpResult : ISamlEndpointResult
{
    private readonly GeneratedMessage message;
    private readonly string destination;

    /// <param name="destination">Where a message that is not an error is sent; may be null for an error.</param>
    public SamlHttpResult(GeneratedMessage message, string destination)
    {
        this.message = message ?? throw new ArgumentNullException(nameof(message));
        this.destination = destination;
    }

    public async Task Execute(HttpContext context)
    {
        if (message.IsError)
        {
            // The host keeps the error and says which of its pages shows it; the trace identifier
            // lets that page be matched to the logs.
            var errorMessageStore = context.RequestServices.GetRequiredService<ISamlErrorMessageStore>();
            var errorUrl = await errorMessageStore.Store(new SamlErrorMessage
            {
                Error = message.Error,
                ErrorDescription = message.ErrorDescription,
                RequestId = context.TraceIdentifier
            });

            context.Response.Redirect(errorUrl);
            return;
        }

        await message.SetResponse(context, destination);
    }
}
