using System;

namespace Cydetra.Saml.Services;

/// <summary>
/// A parsed type 0x0004 artifact: who issued it and which of its resolution services resolves it.
/// </summary>
public class SamlArtifact : ISamlArtifact
{
    public SamlArtifact(byte[] sourceId, int endpointIndex)
    {
        this.SourceId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
        this.EndpointIndex = endpointIndex;
    }

    /// <inheritdoc />
    public byte[] SourceId { get; }

    /// <inheritdoc />
    public int EndpointIndex { get; }
}
