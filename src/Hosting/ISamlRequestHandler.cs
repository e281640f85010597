/*
 * Internal contract that handles an HTTP request asynchronously and returns a boolean outcome.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Cydetra.Saml.Hosting;

internal interface ISamlRequestHandler
{
    Task<bool> HandleRequest(HttpContext context);
}
