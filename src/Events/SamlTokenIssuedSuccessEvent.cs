using Cydetra.Saml.Extensions;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Events;

/// <summary>
/// Event indicating that a token request was successful.
/// </summary>
public class SamlTokenIssuedSuccessEvent : SamlEvent
{
    /// <summary>
    /// Ctor.
    /// </summary>
    public SamlTokenIssuedSuccessEvent(ValidatedSamlMessage request)
        : base("SAML Response Issued Success")
    {
        // Null request, client or subject yield null fields rather than an exception.
        ClientId = request?.Client?.ClientId;
        ClientName = request?.Client?.ClientName;
        // The endpoint label is constant and matches the failure event, so success and failure
        // pair up by endpoint.
        Endpoint = "sso";
        SubjectId = request?.Subject?.GetSubjectId();
    }

    /// <summary>
    /// Gets the client identifier.
    /// </summary>
    public string ClientId { get; }

    /// <summary>
    /// Gets the client name.
    /// </summary>
    public string ClientName { get; }

    /// <summary>
    /// Gets the endpoint.
    /// </summary>
    public string Endpoint { get; }

    /// <summary>
    /// Gets the subject identifier.
    /// </summary>
    public string SubjectId { get; }
}
