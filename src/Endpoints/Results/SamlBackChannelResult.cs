using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.Http;
using Cydetra.Saml.Generators;

namespace Cydetra.Saml.Endpoints.Results;

/// <summary>
/// Answers a back-channel SOAP request with a status code and a SOAP envelope.
/// </summary>
internal class SamlBackChannelResult : ISamlEndpointResult
{
    private const string SoapEnvelopeNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

    private readonly HttpStatusCode statusCode;
    private readonly GeneratedSoapMessage message;

    public SamlBackChannelResult(HttpStatusCode statusCode, GeneratedSoapMessage message)
    {
        this.statusCode = statusCode;
        this.message = message ?? throw new ArgumentNullException(nameof(message));
    }

    public async Task Execute(HttpContext context)
    {
        context.Response.StatusCode = (int)statusCode;

        var response = message;
        // An error that never became a SAML message still answers SOAP, as a fault the caller can
        // read: its own fault for a 4xx, ours for anything else.
        if (message.IsError && string.IsNullOrWhiteSpace(message.SoapEnvelope))
        {
            var faultCode = (int)statusCode >= 400 && (int)statusCode < 500 ? "soap:Client" : "soap:Server";
            response = new GeneratedSoapMessage
            {
                Error = message.Error,
                ErrorDescription = message.ErrorDescription,
                SoapEnvelope = CreateFaultEnvelope(faultCode, message.Error)
            };
        }

        await response.SetResponse(context, null);
    }

    private static string CreateFaultEnvelope(string faultCode, string faultString)
    {
        using var stringWriter = new StringWriter();
        using (var writer = XmlWriter.Create(stringWriter, new XmlWriterSettings { OmitXmlDeclaration = true }))
        {
            writer.WriteStartElement("soap", "Envelope", SoapEnvelopeNamespace);
            writer.WriteStartElement("soap", "Body", SoapEnvelopeNamespace);
            writer.WriteStartElement("soap", "Fault", SoapEnvelopeNamespace);
            // SOAP 1.1 fault children are unqualified.
            writer.WriteElementString("faultcode", faultCode);
            writer.WriteElementString("faultstring", faultString);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        return stringWriter.ToString();
    }
}
