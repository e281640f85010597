using System;
using Microsoft.IdentityModel.Tokens;

namespace Cydetra.Saml.Services;

/// <summary>
/// A key with the XML signature algorithm it signs with.
/// </summary>
public class SamlSecurityKey
{
    public SamlSecurityKey(SecurityKey key, string signingAlgorithm)
    {
        this.Key = key ?? throw new ArgumentNullException(nameof(key));
        this.SigningAlgorithm = signingAlgorithm ?? throw new ArgumentNullException(nameof(signingAlgorithm));
    }

    public SecurityKey Key { get; }

    public string SigningAlgorithm { get; }
}
