namespace Cydetra.Saml.Models
{
    /// <summary>
    /// An endpoint of a service provider (assertion consumer, single logout or artifact resolution
    /// service). Stored as JSON inside persisted requests, so it keeps a parameterless constructor.
    /// </summary>
    public class Service
    {
        /// <summary>
        /// Binding URN, such as urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST.
        /// </summary>
        public string Binding { get; set; }

        /// <summary>
        /// Absolute URL of the endpoint.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Index a request can name the endpoint by (AssertionConsumerServiceIndex, artifact endpoint index).
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Whether this endpoint is chosen when a request names none.
        /// </summary>
        public bool IsDefault { get; set; }
    }
}
