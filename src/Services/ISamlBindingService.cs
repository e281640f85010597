using System.Threading.Tasks;

namespace Cydetra.Saml.Services;

/// <summary>
/// Encodes a SAML message, or an artifact standing for one, for the HTTP-Redirect or HTTP-POST binding.
/// </summary>
public interface ISamlBindingService
{
    /// <summary>
    /// Builds the query string (without a leading '?') that carries the message, deflated and
    /// base64 encoded, under <see cref="RedirectBindingRequest.MessageParameter"/>, then the relay
    /// state. With a signing certificate the query itself is signed (SigAlg and Signature), since this
    /// binding carries no XML signature. A <see cref="SamlArtifactRedirectBindingRequest"/> carries
    /// its artifact as it is instead of a message.
    /// </summary>
    Task<string> CreateRedirectBindingQueryString(RedirectBindingRequest request);

    /// <summary>
    /// Builds the HTML page whose form posts the base64 encoded message under
    /// <see cref="PostBindingRequest.MessageParameter"/>, and the relay state, to the destination.
    /// With a signing certificate the message is signed first (an enveloped XML signature); without
    /// one it is sent as given. A <see cref="SamlArtifactPostBindingRequest"/> posts its artifact
    /// instead of a message.
    /// </summary>
    Task<string> CreatePostBindingHtml(PostBindingRequest request);
}
