/*
 * Base for key services. Subclasses supply validation keys and the raw signing credential.
 * GetSigningCredentials turns a missing credential into an exception. CreateSamlSecurityKey wraps
 * X.509 keys whose algorithm maps to an XML signature URI.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;

namespace Cydetra.Saml.Services;

public abstract class SamlBaseKeyService : ISamlKeyService
{
    /// <summary>
    /// Only RSA-SHA256 is mapped, so any other algorithm yields no key.
    /// </summary>
    protected readonly IDictionary<string, string> AllowedAlgorithms = new Dictionary<string, string>
    {
        // Maps incoming JWA algorithms to XmlDSig values
        { SecurityAlgorithms.RsaSha256, "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"}
    };
    
    public abstract Task<IEnumerable<SamlSecurityKey>> GetValidationKeys();
    
    protected abstract Task<SigningCredentials?> GetSigningCredentialsFromKeyStore();
    
    /// <summary>
    /// A null from the key store becomes an InvalidOperationException, so callers never receive
    /// null.
    /// </summary>
    public async Task<SigningCredentials> GetSigningCredentials()
    {
        return await GetSigningCredentialsFromKeyStore() 
               ?? throw new InvalidOperationException("Unable to find a suitable signing credential from key store");
    }

    /// <summary>
    /// Returns null for a null key, a blank or unmapped algorithm, or a key that is not an
    /// X509SecurityKey. For example, RsaSha256 with an X.509 key gives a key paired with the
    /// rsa-sha256 XML signature URI.
    /// </summary>
    protected virtual SamlSecurityKey? CreateSamlSecurityKey(SecurityKey key, string jwaSigningAlgorithm)
    {
        if (key == null || 
            string.IsNullOrWhiteSpace(jwaSigningAlgorithm) || 
            !AllowedAlgorithms.TryGetValue(jwaSigningAlgorithm, out var value))
        {
            return null;
        }
        return key is X509SecurityKey ? new(key, value) : null;
    }
}
