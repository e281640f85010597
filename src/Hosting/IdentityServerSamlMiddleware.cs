/*
 * ASP.NET Core middleware that offers every request to the SAML request handler first. It passes
 * the request on to the next component only when the handler reports that it did not handle it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Cydetra.Saml.Hosting
{
    internal class IdentityServerSamlMiddleware
    {
        private readonly RequestDelegate next;

        public IdentityServerSamlMiddleware(RequestDelegate next)
        {
            this.next = next;
        }    

        /// <summary>
        /// The handler is a parameter of Invoke, so it is resolved from the request's services on
        /// each call.
        /// </summary>
        public async Task Invoke(HttpContext context, ISamlRequestHandler requestHandler)
        {
            var handled = await requestHandler.HandleRequest(context);
            if (handled) return;

            // Continue down the middleware pipeline, eventually returning to the host.
            await next.Invoke(context);
        }
    }
}
