// Stand-in for the identity server that hosts the SAML plug-in: the signed-in user, and the
// service providers of the session, kept in a cookie of their own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Cydetra.Saml.Services;

namespace IdentityServerHost
{
    public class HostUserSessionService : ISamlUserSessionService
    {
        public const string CookieName = "saml.sps";

        private readonly IHttpContextAccessor accessor;

        // Entity ids added during this request: the browser sends the updated cookie only from the
        // next request on.
        private List<string> serviceProviders;

        public HostUserSessionService(IHttpContextAccessor accessor)
        {
            this.accessor = accessor ?? throw new ArgumentNullException(nameof(accessor));
        }

        public Task<ClaimsPrincipal> GetUser()
        {
            var user = this.accessor.HttpContext?.User;
            return Task.FromResult(user?.Identity?.IsAuthenticated == true ? user : null);
        }

        public Task AddServiceProvider(string serviceProviderId)
        {
            var list = this.Read();
            if (!list.Contains(serviceProviderId))
            {
                list.Add(serviceProviderId);
                // Entity ids are URIs, which hold no spaces.
                this.accessor.HttpContext.Response.Cookies.Append(CookieName, string.Join(" ", list),
                    new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax, IsEssential = true });
            }

            return Task.CompletedTask;
        }

        public Task<IEnumerable<string>> GetServiceProviders()
        {
            return Task.FromResult<IEnumerable<string>>(this.Read().ToList());
        }

        private List<string> Read()
        {
            if (this.serviceProviders == null)
            {
                var value = this.accessor.HttpContext?.Request.Cookies[CookieName];
                this.serviceProviders = string.IsNullOrEmpty(value)
                    ? new List<string>()
                    : value.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            return this.serviceProviders;
        }
    }
}
