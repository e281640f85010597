using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cydetra.Saml.Services;

/// <summary>
/// Builds one sign-out URL per service provider involved in a logout.
/// </summary>
public interface ISamlSignOutUrlGenerationService
{
    /// <summary>
    /// Generates SAML SLO URLs for the specified logout ID.
    /// </summary>
    Task<IList<SingleSignOutRequest>> GenerateSloUrls(string logoutId);
}
