using System.Collections.Generic;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// A class to house the data needed to process successive single logout.
    /// </summary>
    public class SamlIterativeSloData
    {
        /// <summary>
        /// The subject identifier.
        /// </summary>
        public string SubjectId { get; set; }

        /// <summary>
        /// The service providers to request logout from.
        /// </summary>
        public IList<string> ServiceProviderIds { get; set; }

        /// <summary>
        /// The final post logout url to continue with.
        /// </summary>
        public string CompletionUrl { get; set; }

        /// <summary>
        /// The service provider that originated the request.
        /// </summary>
        public string RequestingServiceProvider { get; set; }
    }
}
