using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Endpoints;
using Cydetra.Saml.Extensions;
using System;

namespace Cydetra.Saml.Hosting
{
    /// <summary>
    /// Models a SAML endpoint mapping to a request handler.
    /// </summary>
    internal class SamlEndpointMapping
    {
        /// <summary>
        /// The endpoint name.
        /// </summary>
        public SamlEndpointName Endpoint { get; set; }

        /// <summary>
        /// The handler.
        /// </summary>
        public Type Handler { get; set; }
    }
}
