using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Cydetra.Saml.Endpoints;

/// <summary>
/// Handles the requests of one SAML endpoint.
/// </summary>
public interface ISamlEndpointHandler
{
    /// <summary>
    /// Processes the request and returns the result to write; null when the handler has already
    /// written the response itself.
    /// </summary>
    Task<ISamlEndpointResult> Process(HttpContext context);
}
