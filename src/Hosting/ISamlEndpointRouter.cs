/*
 * Internal contract that picks the SAML endpoint handler for an HTTP request.
 */
using Microsoft.AspNetCore.Http;
using Cydetra.Saml.Endpoints;

namespace Cydetra.Saml.Hosting;

internal interface ISamlEndpointRouter
{
    ISamlEndpointHandler Find(HttpContext context);
}
