namespace Cydetra.Saml.Exceptions
{
    /// <summary>
    /// Raised when no usable signing key or certificate is available.
    /// </summary>
    public class SigningKeyException : SamlException
    {
        public SigningKeyException(string message) : base(message)
        {
        }
    }
}
