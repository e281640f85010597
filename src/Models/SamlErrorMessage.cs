namespace Cydetra.Saml.Models
{
    /// <summary>
    /// Saml error message.
    /// </summary>
    public class SamlErrorMessage
    {
        /// <summary>
        /// Error code.
        /// </summary>
        public string Error { get; set; }

        /// <summary>
        /// Description of error.
        /// </summary>
        public string ErrorDescription { get; set; }

        /// <summary>
        /// Request id to give context for the error.
        /// </summary>
        public string RequestId { get; set; }
    }
}
