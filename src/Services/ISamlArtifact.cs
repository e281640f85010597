namespace Cydetra.Saml.Services;

/// <summary>
/// The parts of a parsed SAML artifact that tell who issued it and where to resolve it.
/// </summary>
public interface ISamlArtifact
{
    /// <summary>
    /// The SHA-1 hash of the issuer's entity id.
    /// </summary>
    byte[] SourceId { get; }

    /// <summary>
    /// The index of the issuer's artifact resolution service that resolves it.
    /// </summary>
    int EndpointIndex { get; }
}
