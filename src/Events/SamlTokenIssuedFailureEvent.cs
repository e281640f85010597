using Cydetra.Saml.Extensions;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Events;

/// <summary>
/// Event indicating that a token request failed.
/// </summary>
public class SamlTokenIssuedFailureEvent : SamlEvent
{
    /// <summary>
    /// Ctor.
    /// </summary>
    public SamlTokenIssuedFailureEvent(ValidatedSamlMessage request, string error, string errorDescription)
        : base("SAML Response Issued Failure")
    {
        // A null request or client leaves the identifiers null instead of throwing, so failures
        // raised before validation produced a message can still be reported.
        ClientId = request?.Client?.ClientId;
        ClientName = request?.Client?.ClientName;
        // Fixed to "sso" whatever endpoint raised the failure.
        Endpoint = "sso";
        SubjectId = request?.Subject?.GetSubjectId();

        // Stored as given; no check is made for null or empty error text.
        Error = error;
        ErrorDescription = errorDescription;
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

    /// <summary>
    /// gets the error.
    /// </summary>
    public string Error { get; }

    /// <summary>
    /// Gets the error description.
    /// </summary>
    public string ErrorDescription { get; }
}
