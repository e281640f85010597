namespace Cydetra.Saml.Exceptions
{
    /// <summary>
    /// Raised when a validation step cannot run at all: a chain built in the wrong order, or a
    /// message type it does not know.
    /// </summary>
    public class ValidatorException : SamlException
    {
        public ValidatorException(string message) : base(message)
        {
        }
    }
}
