// Stand-in for the identity server that hosts the SAML plug-in: SAML events go to the log.
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Events;
using Cydetra.Saml.Services;

namespace IdentityServerHost
{
    public class HostEventService : ISamlEventService
    {
        private readonly ILogger<HostEventService> logger;

        public HostEventService(ILogger<HostEventService> logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public Task RaiseAsync(SamlEvent evt)
        {
            if (evt is SamlUnhandledExceptionEvent unhandled)
            {
                this.logger.LogError("SAML event {EventType}: {Message}", evt.GetType().Name, unhandled.Exception?.Message);
            }
            else
            {
                this.logger.LogInformation("SAML event {EventType}: {EventName}", evt.GetType().Name, evt.Name);
            }

            return Task.CompletedTask;
        }
    }
}
