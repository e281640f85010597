namespace Cydetra.Saml.Configuration
{
    /// <summary>
    /// Options for the identity provider's metadata document. It has no settings; the metadata
    /// generator is only handed it.
    /// </summary>
    public class SamlMetadataOptions
    {
    }
}
