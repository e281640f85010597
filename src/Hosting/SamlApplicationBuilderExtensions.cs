using Microsoft.Extensions.DependencyInjection;
using Cydetra.Saml.Hosting;
using Cydetra.Saml.Validation;

namespace Microsoft.AspNetCore.Builder
{
    /// <summary>
    /// Puts the SAML plug-in into the host's pipeline.
    /// </summary>
    public static class SamlApplicationBuilderExtensions
    {
        /// <summary>
        /// Validates the registration, then adds the middleware. Call it after authentication, so
        /// the SAML endpoints see the signed-in user.
        /// </summary>
        public static IApplicationBuilder UseIdentityServerSamlPlugin(this IApplicationBuilder app)
        {
            // Run at startup so a missing store stops the host before the first request; the
            // request handler refuses to work until this has passed.
            var validator = app.ApplicationServices.GetRequiredService<ISamlStartupValidator>();
            validator.Validate(app.ApplicationServices).GetAwaiter().GetResult();

            app.UseMiddleware<IdentityServerSamlMiddleware>();
            return app;
        }
    }
}
