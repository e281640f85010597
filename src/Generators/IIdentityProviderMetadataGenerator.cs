using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Generators;

/// <summary>
/// Describes this identity provider as a SAML metadata entity.
/// </summary>
public interface IIdentityProviderMetadataGenerator
{
    Task<SamlEntityDescriptor> GenerateMetadata(string rootUrl, string issuerUri);
}
