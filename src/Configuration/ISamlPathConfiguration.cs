namespace Cydetra.Saml.Configuration
{
    /// <summary>
    /// The host's view of where the identity provider lives, resolved for the current request.
    /// </summary>
    public interface ISamlPathConfiguration
    {
        /// <summary>
        /// Absolute base URL of the identity provider (scheme, host and base path).
        /// </summary>
        string RootUrl { get; }

        /// <summary>
        /// Base path of the identity provider within the host, used to build local URLs.
        /// </summary>
        string RootPath { get; }

        /// <summary>
        /// Entity ID the identity provider issues its messages under.
        /// </summary>
        string IssuerUri { get; }
    }
}
