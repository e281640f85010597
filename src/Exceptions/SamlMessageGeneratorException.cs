namespace Cydetra.Saml.Exceptions
{
    /// <summary>
    /// Raised when a SAML message cannot be generated.
    /// </summary>
    public class SamlMessageGeneratorException : SamlException
    {
        public SamlMessageGeneratorException(string message) : base(message)
        {
        }
    }
}
