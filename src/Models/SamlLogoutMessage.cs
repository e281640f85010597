using System.Collections.Generic;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// For storing the data needed to process idp initiated sign out.
    /// </summary>
    public class SamlLogoutMessage
    {
        /// <summary>
        /// The service providers that need to be notified of the logout event.
        /// </summary>
        public IEnumerable<string> ServiceProviderIds { get; set; }

        /// <summary>
        /// The service provider that originated the request.
        /// </summary>
        public string RequestingServiceProviderId { get; set; }

        /// <summary>
        /// The subject identifier.
        /// </summary>
        public string SubjectId { get; set; }
    }
}
