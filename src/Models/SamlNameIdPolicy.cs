namespace Cydetra.Saml.Models
{
    /// <summary>
    /// The NameIDPolicy of an authentication request.
    /// </summary>
    public class SamlNameIdPolicy
    {
        /// <summary>
        /// NameID format the service provider asks for; null when it leaves the choice to the
        /// identity provider.
        /// </summary>
        public string Format { get; set; }
    }
}
