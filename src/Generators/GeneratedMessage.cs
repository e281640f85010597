using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Generators;

/// <summary>
/// A SAML message made ready for one binding, or the error that stopped it being made.
/// </summary>
public abstract class GeneratedMessage
{
    /// <summary>
    /// The message that was generated; null when generation failed.
    /// </summary>
    public SamlMessage Message { get; set; }

    /// <summary>
    /// The relay state sent with the message.
    /// </summary>
    public string RelayState { get; set; }

    public string Error { get; set; }

    public string ErrorDescription { get; set; }

    /// <summary>
    /// An error code is what marks a failed generation; a description alone does not.
    /// </summary>
    public bool IsError => !string.IsNullOrWhiteSpace(Error);

    /// <summary>
    /// The entity ID of the service provider the message is for, recorded so it can be added to the
    /// user's session.
    /// </summary>
    public string DestinationEntityId { get; set; }

    /// <summary>
    /// Writes the message to the response in the form its binding needs.
    /// </summary>
    /// <param name="destination">The endpoint the message goes to.</param>
    public abstract Task SetResponse(HttpContext context, string destination);
}
