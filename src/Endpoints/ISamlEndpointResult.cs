using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Cydetra.Saml.Endpoints;

/// <summary>
/// The outcome of an endpoint, written to the response when executed.
/// </summary>
public interface ISamlEndpointResult
{
    Task Execute(HttpContext context);
}
