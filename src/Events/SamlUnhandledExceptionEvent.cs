using System;

namespace Cydetra.Saml.Events;

/// <summary>
/// An event representing an unhandled saml exception.
/// </summary>
public class SamlUnhandledExceptionEvent : SamlEvent
{
    /// <summary>
    /// Ctor.
    /// </summary>
    public SamlUnhandledExceptionEvent(Exception exception)
        : base("Unhandled Exception")
    {
        // Kept as passed, including null; nothing here inspects or unwraps it.
        Exception = exception;
    }

    /// <summary>
    /// Gets the exception.
    /// </summary>
    public Exception Exception { get; }
}
