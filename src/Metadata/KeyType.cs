namespace Cydetra.IdentityModel.Metadata
{
    /// <summary>
    /// The use attribute of a KeyDescriptor.
    /// </summary>
    public enum KeyType
    {
        Unspecified,
        Signing
    }
}
