using System;

namespace Cydetra.Saml.Exceptions
{
    /// <summary>
    /// Base of the exceptions raised by the SAML plug-in, so callers can catch them apart from
    /// framework failures.
    /// </summary>
    public class SamlException : Exception
    {
        public SamlException()
        {
        }

        public SamlException(string message) : base(message)
        {
        }
    }
}
