/*
 * Runs one SAML endpoint for a request. HandleRequest asks the router for a handler; with none, it
 * returns false so the caller can continue the pipeline. With one, it checks the license and that
 * startup validation ran, lets the endpoint process the request, executes any returned result and
 * returns true. Any exception along the way is logged, raised as an unhandled-exception event and
 * rethrown.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Endpoints;
using Cydetra.Saml.Events;
using Cydetra.Saml.Services;
using System;
using System.Threading.Tasks;

namespace Cydetra.Saml.Hosting
{
    internal class SamlRequestHandler : ISamlRequestHandler
    {
        private readonly ISamlEndpointRouter router;
        private readonly ISamlEventService eventService;
        private readonly SamlIdpOptions options;
        private readonly SamlConfigVerificationStatus samlVerificationStatus;
        private readonly ILogger<SamlRequestHandler> logger;

        public SamlRequestHandler(
            ISamlEndpointRouter router,
            ISamlEventService eventService,
            SamlConfigVerificationStatus samlVerificationStatus,
            SamlIdpOptions options,
            ILogger<SamlRequestHandler> logger)
        {
            this.router = router ?? throw new ArgumentNullException(nameof(router));
            this.eventService = eventService ?? throw new ArgumentNullException(nameof(eventService));
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.samlVerificationStatus = samlVerificationStatus ?? throw new ArgumentNullException(nameof(samlVerificationStatus));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<bool> HandleRequest(HttpContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));

            try
            {
                var endpoint = router.Find(context);
                if (endpoint != null)
                {
                    logger.LogInformation("Invoking SAML endpoint: {endpointType} for {url}", endpoint.GetType().FullName, context.Request.Path.ToString());

                    LicensingService.VerifyLicenseKey(options.Licensee, options.LicenseKey);

                    // The verification flag is checked on every matched request, after the license
                    // call. When the flag is unset, the request fails here and the endpoint never
                    // runs.
                    if (!samlVerificationStatus.IsSamlConfigurationVerified)
                    {
                        throw new InvalidOperationException("SAML startup validation has not run. Please ensure that you have added the SAML plugin to the middleware (using UseOpenIddictSamlPlugin or UseIdentityServerSamlPlugin).");
                    }

                    var result = await endpoint.Process(context);
                    // An endpoint may return null; nothing is executed then, yet the request still
                    // counts as handled.
                    if (result != null)
                    {
                        logger.LogTrace("Invoking result: {type}", result.GetType().FullName);
                        await result.Execute(context);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.LogCritical(ex, "Unhandled exception");
                await eventService.RaiseAsync(new SamlUnhandledExceptionEvent(ex));
                // A bare throw rethrows the original exception with its stack trace, after it has
                // been logged and raised as an event.
                throw;
            }

            return false;
        }
    }
}
