/*
 * Maps an incoming request to a SAML endpoint handler. Find matches the request path against the
 * configured path keys. GetEndpoint then turns the matched endpoint name into a handler instance,
 * using the mapping list and the request's service provider. A null result means the path matched
 * no key, or the matched endpoint has no usable handler.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Endpoints;
using Cydetra.Saml.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cydetra.Saml.Hosting
{
    internal class SamlEndpointRouter : ISamlEndpointRouter
    {
        private readonly Dictionary<string, SamlEndpointName> pathToNameMap;
        private readonly IEnumerable<SamlEndpointMapping> mappings;
        private readonly ILogger<SamlEndpointRouter> logger;

        public SamlEndpointRouter(
            Dictionary<string, SamlEndpointName> pathToNameMap,
            IEnumerable<SamlEndpointMapping> mappings,
            ILogger<SamlEndpointRouter> logger)
        {
            this.pathToNameMap = pathToNameMap;
            this.mappings = mappings;
            this.logger = logger;
        }

        public ISamlEndpointHandler Find(HttpContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            
            // StartsWithSegments matches whole segments: the key saml/sso matches /saml/sso and
            // /saml/sso/x, but not /saml/ssox. The first matching key in the dictionary's
            // enumeration order wins. Once a key matches, no other key is tried, even if no
            // handler is found.
            foreach (var path in pathToNameMap.Keys)
            {
                var endpointPath = path.EnsureLeadingSlash();
                if (context.Request.Path.StartsWithSegments(endpointPath))
                {
                    var name = pathToNameMap[path];
                    logger.LogDebug("Request path {path} matched to endpoint type {endpoint}", context.Request.Path, name);

                    return GetEndpoint(name, context);
                }
            }

            logger.LogTrace("No endpoint entry found for request path: {path}", context.Request.Path);

            return null;
        }

        private ISamlEndpointHandler GetEndpoint(SamlEndpointName endpointName, HttpContext context)
        {
            // LastOrDefault lets a later mapping for the same endpoint name replace an earlier
            // one.
            var mapping = mappings.LastOrDefault(x => x.Endpoint == endpointName);
            if (mapping != null)
            {
                logger.LogDebug("Mapping found for endpoint: {endpoint}, creating handler: {endpointHandler}", endpointName, mapping.Handler.FullName);
                // The as cast yields null when the handler type is not registered or does not
                // implement ISamlEndpointHandler.
                return context.RequestServices.GetService(mapping.Handler) as ISamlEndpointHandler;
            }

            logger.LogError("No mapping found for endpoint: {endpoint}", endpointName);
            return null;
        }
    }
}
