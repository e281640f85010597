/*
 * Defines a SAML exception with a parameterless constructor and one taking a message.
 */
namespace Cydetra.Saml.Exceptions
{
    public class ServiceProviderNotFoundException : SamlException
    {
        public ServiceProviderNotFoundException()
        {
        }

        public ServiceProviderNotFoundException(string message) : base(message)
        {
        }
    }
}
