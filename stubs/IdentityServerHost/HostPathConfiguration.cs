// Stand-in for the identity server that hosts the SAML plug-in: where it lives, read from the
// current request, and its issuer from the configuration when set.
using System;
using Microsoft.AspNetCore.Http;
using Cydetra.Saml.Configuration;

namespace IdentityServerHost
{
    public class HostPathConfiguration : ISamlPathConfiguration
    {
        private readonly IHttpContextAccessor accessor;
        private readonly string configuredIssuerUri;

        /// <param name="configuredIssuerUri">The configured issuer; when blank the root URL is the issuer.</param>
        public HostPathConfiguration(IHttpContextAccessor accessor, string configuredIssuerUri)
        {
            this.accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));
            this.configuredIssuerUri = configuredIssuerUri;
        }

        public string RootUrl
        {
            get
            {
                var request = this.accessor.HttpContext.Request;
                return $"{request.Scheme}://{request.Host}{request.PathBase}";
            }
        }

        public string RootPath
        {
            get
            {
                var pathBase = this.accessor.HttpContext.Request.PathBase;
                return pathBase.HasValue ? pathBase.Value : "/";
            }
        }

        public string IssuerUri => string.IsNullOrWhiteSpace(this.configuredIssuerUri) ? this.RootUrl : this.configuredIssuerUri;
    }
}
