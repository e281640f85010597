using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Services;

/// <summary>
/// Writes an entity descriptor as SAML metadata XML.
/// </summary>
public interface ISamlMetadataSerializer
{
    Task<string> Serialize(SamlEntityDescriptor descriptor);
}
