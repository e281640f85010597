// Stand-in for the identity server that hosts the SAML plug-in: registers the plug-in and the
// host's own parts, for Program.cs and for tests that build the same container.
using System.Collections.Generic;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;

namespace IdentityServerHost
{
    public static class HostSetup
    {
        public static void AddHost(IServiceCollection services, IConfiguration configuration)
        {
            services.AddSamlPlugin(options => configuration.GetSection("Saml").Bind(options));
            // Written in full: DependencyInjection has a ServiceProvider of its own.
            services.AddInMemoryServiceProviders(
                configuration.GetSection("ServiceProviders").Get<List<Cydetra.Saml.Models.ServiceProvider>>() ?? new List<Cydetra.Saml.Models.ServiceProvider>());

            services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie();

            services.AddSingleton(new HostUsers(configuration.GetSection("Users").Get<List<HostUser>>()));
            services.AddSingleton<ISamlClientStore>(new HostClientStore(configuration.GetSection("Clients").Get<List<SamlClient>>()));
            services.AddSingleton<HostErrorMessageStore>();
            services.AddSingleton<ISamlErrorMessageStore>(sp => sp.GetRequiredService<HostErrorMessageStore>());
            // One key for the host's lifetime, so the metadata stays valid.
            services.AddSingleton<ISamlKeyService, HostKeyService>();
            services.AddSingleton<ISamlEventService, HostEventService>();

            // Per request: these read the request, the signed-in user or the session.
            services.AddScoped<ISamlPathConfiguration>(sp =>
                new HostPathConfiguration(sp.GetRequiredService<IHttpContextAccessor>(), configuration["IssuerUri"]));
            services.AddScoped<ISamlUserSessionService, HostUserSessionService>();
            services.AddScoped<ISamlClaimsService, HostClaimsService>();
            services.AddScoped<ISamlSingleSignOnInteractionGenerator, HostInteractionGenerator>();
            services.AddScoped<ISamlIdentityServerLogoutMessageStore, HostLogoutMessageStore>();
            services.AddScoped<ISamlIterativeSloService, HostIterativeSloService>();
        }
    }
}
