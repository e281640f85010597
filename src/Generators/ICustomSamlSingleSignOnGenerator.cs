using System.Threading.Tasks;
using Cydetra.Saml.Models;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Generators;

/// <summary>
/// A host's last say over a sign-on response before it is serialised, signed and sent.
/// </summary>
public interface ICustomSamlSingleSignOnGenerator
{
    /// <summary>
    /// Returns the response to send: <paramref name="response"/>, changed or not, or another one.
    /// </summary>
    Task<SamlResponse> CreateResponse(SamlResponse response, ValidatedSamlMessage request);
}
