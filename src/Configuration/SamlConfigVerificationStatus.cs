namespace Cydetra.Saml.Configuration
{
    /// <summary>
    /// Records whether the startup validation of the SAML configuration has passed; shared as a
    /// singleton so request handling can refuse to run until it has.
    /// </summary>
    public class SamlConfigVerificationStatus
    {
        public bool IsSamlConfigurationVerified { get; set; }
    }
}
