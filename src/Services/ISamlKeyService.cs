using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;

namespace Cydetra.Saml.Services;

/// <summary>
/// The host's keys: the credentials that sign SAML messages and the keys published for validation.
/// </summary>
public interface ISamlKeyService
{
    Task<IEnumerable<SamlSecurityKey>> GetValidationKeys();

    Task<SigningCredentials> GetSigningCredentials();
}
