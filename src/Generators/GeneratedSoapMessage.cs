using System.Text;
using System.Threading.Tasks;
using System.Xml;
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
        // The SOAP binding asks that SAML messages are not cached by proxies.
        context.Response.AddNoCacheHeaders();
        context.Response.ContentType = "text/xml; charset=utf-8";
        await context.Response.WriteAsync(SoapEnvelope, Encoding.UTF8);
    }

    /// <summary>
    /// The message in the body of a SOAP 1.1 envelope.
    /// </summary>
    internal static string CreateEnvelope(XmlElement message)
    {
        var soapXml = new XmlDocument { PreserveWhitespace = true };
        var envelope = soapXml.CreateElement("SOAP-ENV", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
        var body = soapXml.CreateElement("SOAP-ENV", "Body", envelope.NamespaceURI);
        soapXml.AppendChild(envelope).AppendChild(body).AppendChild(soapXml.ImportNode(message, true));
        return soapXml.OuterXml;
    }
}
