namespace Cydetra.Saml.Configuration
{
    /// <summary>
    /// The host's login, logout and error pages and the query parameters the plug-in passes to them.
    /// </summary>
    public class SamlUserInteractionOptions
    {
        /// <summary>
        /// Parameter carrying the key of a stored SAML request.
        /// </summary>
        public string RequestIdParameter { get; set; } = "requestId";

        public string LoginUrl { get; set; } = "/account/login";

        public string LoginReturnUrlParameter { get; set; } = "returnUrl";

        public string LogoutUrl { get; set; } = "/account/logout";

        public string LogoutIdParameter { get; set; } = "logoutId";

        public string ErrorUrl { get; set; } = "/home/error";

        public string ErrorIdParameter { get; set; } = "errorId";
    }
}
