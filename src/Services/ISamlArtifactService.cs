namespace Cydetra.Saml.Services;

/// <summary>
/// Creates and parses SAML artifacts (type 0x0004).
/// </summary>
public interface ISamlArtifactService
{
    /// <summary>
    /// Creates a new artifact, base64 encoded, naming the issuer and the index of the artifact
    /// resolution service that resolves it.
    /// </summary>
    string CreateArtifact(string issuerEntityId, int endpointIndex);

    /// <summary>
    /// The source id an artifact of this entity carries, so an artifact's issuer can be recognised.
    /// </summary>
    byte[] CreateSourceId(string entityId);

    ISamlArtifact ParseArtifact(string artifact);
}
