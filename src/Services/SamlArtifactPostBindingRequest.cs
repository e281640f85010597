using System;

namespace Cydetra.Saml.Services;

/// <summary>
/// An artifact sent by the HTTP-POST binding in place of the message it stands for. It is not
/// signed: the receiver resolves the message over the back channel.
/// </summary>
public class SamlArtifactPostBindingRequest : PostBindingRequest
{
    public SamlArtifactPostBindingRequest(string artifact, string destination, string relayState)
    {
        this.Artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
        this.MessageParameter = "SAMLart";
        this.Destination = destination;
        this.RelayState = relayState;
    }

    /// <summary>
    /// The artifact, already encoded, posted as it is under SAMLart.
    /// </summary>
    public string Artifact { get; }
}
