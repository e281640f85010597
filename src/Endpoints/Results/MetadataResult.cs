using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Cydetra.Saml.Endpoints.Results;

/// <summary>
/// Answers the provider's metadata document.
/// </summary>
internal class MetadataResult : ISamlEndpointResult
{
    private readonly string xml;

    public MetadataResult(string xml)
    {
        this.xml = xml ?? throw new ArgumentNullException(nameof(xml));
    }

    public async Task Execute(HttpContext context)
    {
        context.Response.StatusCode = StatusCodes.Status200OK;
        // The media type registered for SAML metadata.
        context.Response.ContentType = "application/samlmetadata+xml";
        await context.Response.WriteAsync(xml, Encoding.UTF8);
    }
}
