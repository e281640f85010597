namespace Cydetra.Saml.Events;

/// <summary>
/// Represents a Saml event
/// </summary>
public abstract class SamlEvent
{
    /// <summary>
    /// Stored as given with no check, so null or empty stays.
    /// </summary>
    protected SamlEvent(string name) => this.Name = name;

    /// <summary>
    /// Gets the name of this event
    /// </summary>
    public string Name { get; protected set; }
}
