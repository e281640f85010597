namespace Cydetra.Saml.Configuration
{
    /// <summary>
    /// Options for the identity provider's metadata document. It has no settings yet; it is handed
    /// to the metadata generator so the document can be shaped without changing its signature.
    /// </summary>
    public class SamlMetadataOptions
    {
    }
}
