/*
 * Defines the SAML exception the single sign-on response generator throws, for example when a
 * request Id is invalid.
 */
namespace Cydetra.Saml.Exceptions
{
    public class SingleSignOnResponseGenerationException : SamlException
    {
        public SingleSignOnResponseGenerationException()
        {
        }

        public SingleSignOnResponseGenerationException(string message) : base(message)
        {
        }
    }
}
