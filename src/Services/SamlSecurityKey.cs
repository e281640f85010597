using System;
using Microsoft.IdentityModel.Tokens;

namespace Cydetra.Saml.Services;

/// <summary>
/// A key published for validation.
/// </summary>
public class SamlSecurityKey
{
    /// <param name="signingAlgorithm">The XML signature algorithm the key service pairs with the key; nothing reads it.</param>
    public SamlSecurityKey(SecurityKey key, string signingAlgorithm)
    {
        this.Key = key ?? throw new ArgumentNullException(nameof(key));
    }

    public SecurityKey Key { get; }
}
