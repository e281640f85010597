using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Cydetra.Saml.Services;

/// <summary>
/// SAML 2.0 type 0x0004 artifacts (SAML bindings 3.6.4): type code, endpoint index, SourceID and
/// MessageHandle, base64 encoded.
/// </summary>
public class SamlArtifactService : ISamlArtifactService
{
    private const ushort TypeCode = 0x0004;
    private const int SourceIdLength = 20;
    private const int MessageHandleLength = 20;

    // 2-byte type code + 2-byte endpoint index + SourceID + MessageHandle.
    private const int ArtifactLength = 4 + SourceIdLength + MessageHandleLength;

    /// <inheritdoc />
    public string CreateArtifact(string issuerEntityId, int endpointIndex)
    {
        if (issuerEntityId == null) throw new ArgumentNullException(nameof(issuerEntityId));

        // The index is a 2-byte field of the artifact.
        if (endpointIndex < 0 || endpointIndex > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(endpointIndex), endpointIndex, "An artifact's endpoint index must fit in two bytes");
        }

        var artifact = new byte[ArtifactLength];
        BinaryPrimitives.WriteUInt16BigEndian(artifact.AsSpan(0, 2), TypeCode);
        BinaryPrimitives.WriteUInt16BigEndian(artifact.AsSpan(2, 2), (ushort)endpointIndex);
        this.CreateSourceId(issuerEntityId).CopyTo(artifact, 4);

        // The handle is what makes the artifact a reference nobody can guess, so it is random.
        SamlCryptoRandom.CreateRandomBytes(MessageHandleLength).CopyTo(artifact, 4 + SourceIdLength);

        return Convert.ToBase64String(artifact);
    }

    /// <inheritdoc />
    public byte[] CreateSourceId(string entityId)
    {
        if (entityId == null) throw new ArgumentNullException(nameof(entityId));

        // SAML bindings 3.6.4: the SourceID is the SHA-1 hash of the issuer's entity id.
        return SHA1.HashData(Encoding.UTF8.GetBytes(entityId));
    }

    /// <inheritdoc />
    public ISamlArtifact ParseArtifact(string artifact)
    {
        if (artifact == null) throw new ArgumentNullException(nameof(artifact));

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(artifact);
        }
        catch (FormatException ex)
        {
            throw new ArgumentException("The artifact is not base64 encoded", nameof(artifact), ex);
        }

        if (bytes.Length != ArtifactLength)
        {
            throw new ArgumentException($"The artifact is {bytes.Length} bytes long; a type 0x0004 artifact is {ArtifactLength}", nameof(artifact));
        }

        var typeCode = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(0, 2));
        if (typeCode != TypeCode)
        {
            throw new ArgumentException($"Unsupported artifact type code 0x{typeCode:X4}", nameof(artifact));
        }

        var endpointIndex = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(2, 2));
        return new SamlArtifact(bytes.AsSpan(4, SourceIdLength).ToArray(), endpointIndex);
    }
}
