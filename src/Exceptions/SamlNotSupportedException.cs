namespace Cydetra.Saml.Exceptions
{
    /// <summary>
    /// Raised when a service provider or configuration asks for something the plug-in does not support.
    /// </summary>
    public class SamlNotSupportedException : SamlException
    {
        public SamlNotSupportedException(string message) : base(message)
        {
        }
    }
}
