/*
 * Defines a SAML exception with a parameterless constructor and one taking a message.
 */
namespace Cydetra.Saml.Exceptions
{
    public class AssertionConsumerServiceNotFoundException : SamlException
    {
        public AssertionConsumerServiceNotFoundException()
        {
        }

        public AssertionConsumerServiceNotFoundException(string message) : base(message)
        {
        }
    }
}
