using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Stores;

/// <summary>
/// Keeps a SAML error so it can be shown or sent back.
/// </summary>
public interface ISamlErrorMessageStore
{
    /// <summary>
    /// Stores the message
    /// </summary>
    /// <returns>May be post data containing SAML response, or URL if SAML response invalid</returns>
    Task<string> Store(SamlErrorMessage errorMessage);
}
