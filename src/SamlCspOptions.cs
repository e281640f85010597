namespace Cydetra.Saml
{
    /// <summary>
    /// How the Content Security Policy headers of the plug-in's pages are written.
    /// </summary>
    public class SamlCspOptions
    {
        public SamlCspLevel Level { get; set; } = SamlCspLevel.Level2;

        /// <summary>
        /// Whether the policy is also sent in the deprecated header that older browsers read.
        /// </summary>
        public bool AddDeprecatedHeader { get; set; } = true;
    }
}
