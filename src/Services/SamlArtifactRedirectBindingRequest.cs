using System;

namespace Cydetra.Saml.Services;

/// <summary>
/// An artifact sent by the HTTP-Redirect binding in place of the message it stands for. It is not
/// signed: the receiver resolves the message over the back channel.
/// </summary>
public class SamlArtifactRedirectBindingRequest : RedirectBindingRequest
{
    public SamlArtifactRedirectBindingRequest(string artifact, string relayState)
    {
        this.Artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
        this.MessageParameter = "SAMLart";
        this.RelayState = relayState;
    }

    /// <summary>
    /// The artifact, already encoded, sent as it is under SAMLart.
    /// </summary>
    public string Artifact { get; }
}
