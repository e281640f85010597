namespace Cydetra.Saml.Models
{
    /// <summary>
    /// The identity server's client record of a service provider; its ClientId is the service
    /// provider's entity ID.
    /// </summary>
    public class SamlClient
    {
        public string ClientId { get; set; }

        public string ClientName { get; set; }

        /// <summary>
        /// Protocol the client is registered for; SAML clients use "saml2p".
        /// </summary>
        public string ProtocolType { get; set; }
    }
}
