using System.Threading.Tasks;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Generators;

/// <summary>
/// Answers an ArtifactResolve request with the ArtifactResponse sent back over SOAP.
/// </summary>
public interface ISamlArtifactResponseGenerator
{
    Task<GeneratedSoapMessage> CreateSoapBindingResponse(ValidatedSamlMessage request, string issuerUri);
}
