using System;
using System.Threading.Tasks;
using Cydetra.IdentityModel.Metadata;

namespace Cydetra.Saml.Generators;

/// <summary>
/// Builds the signed ArtifactResolve request, in a SOAP envelope, that asks the artifact's issuer for
/// the message it stands for.
/// </summary>
public interface ISamlArtifactResolutionRequestGenerator
{
    Task<GeneratedSoapMessage> CreateArtifactResolveRequest(EntityId issuer, string artifact, Uri destination);
}
