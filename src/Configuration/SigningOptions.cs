namespace Cydetra.Saml.Configuration
{
    /// <summary>
    /// Algorithms used when the identity provider signs its messages.
    /// </summary>
    public class SigningOptions
    {
        /// <summary>
        /// Signature algorithm URI; RSA with SHA-256 by default.
        /// </summary>
        public string SignatureAlgorithm { get; set; } = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        /// <summary>
        /// Digest algorithm URI; SHA-256 by default.
        /// </summary>
        public string DigestAlgorithm { get; set; } = "http://www.w3.org/2001/04/xmlenc#sha256";
    }
}
