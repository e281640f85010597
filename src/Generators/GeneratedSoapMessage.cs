using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Cydetra.Saml.Extensions;

namespace Cydetra.Saml.Generators;

/// <summary>
/// A message sent by the SOAP binding, answered on the back channel.
/// </summary>
public class GeneratedSoapMessage : GeneratedMessage
{
    /// <summary>
    /// The whole SOAP envelope XML.
    /// </summary>
    public string SoapEnvelope { get; set; }

    /// <summary>
    /// The envelope is the answer to the request itself, so the destination is not used.
    /// </summary>
    public override async Task SetResponse(HttpContext context, string destination)
    {
        if (context == null) throw new ArgumentNullException(nameof(context));

        // The SOAP binding asks that SAML messages are not cached by proxies.
        context.Response.AddNoCacheHeaders();
        context.Response.ContentType = "text/xml; charset=utf-8";
        await context.Response.WriteAsync(SoapEnvelope ?? string.Empty, Encoding.UTF8);
    }
}
