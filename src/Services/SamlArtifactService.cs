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
        // SAML bindings 3.6.4: the SourceID is the SHA-1 hash of the issuer's entity id.
        return SHA1.HashData(Encoding.UTF8.GetBytes(entityId));
    }

    /// <summary>
    /// An artifact that is not base64, or not a type 0x0004 artifact, is a <see cref="FormatException"/>.
    /// </summary>
    public ISamlArtifact ParseArtifact(string artifact)
    {
        var bytes = Convert.FromBase64String(artifact);
        if (bytes.Length != ArtifactLength || BinaryPrimitives.ReadUInt16BigEndian(bytes) != TypeCode)
        {
            throw new FormatException($"Not a type 0x0004 artifact of {ArtifactLength} bytes");
        }

        var endpointIndex = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(2, 2));
        return new SamlArtifact(bytes.AsSpan(4, SourceIdLength).ToArray(), endpointIndex);
    }
}
