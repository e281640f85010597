namespace Cydetra.Saml
{
    /// <summary>
    /// Content Security Policy level the browsers in use support.
    /// </summary>
    public enum SamlCspLevel
    {
        /// <summary>
        /// CSP level 1: no hash sources, so inline styles need 'unsafe-inline'.
        /// </summary>
        Level1,

        /// <summary>
        /// CSP level 2: hash and nonce sources.
        /// </summary>
        Level2
    }
}
