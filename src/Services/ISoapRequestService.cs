using System.Net.Http;
using System.Threading.Tasks;
using Cydetra.Saml.Generators;

namespace Cydetra.Saml.Services;

/// <summary>
/// Sends a SOAP message over the back channel and returns the answer's body.
/// </summary>
public interface ISoapRequestService
{
    Task<string> SendRequest(GeneratedSoapMessage request, HttpClient client);
}
