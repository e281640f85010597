/*
 * Turns a SOAP envelope string into a message marked with the SOAP binding. It loads the XML,
 * requires a soap:Envelope root, takes the first element inside Body and requires it to be a
 * protocol-namespace ArtifactResolve or ArtifactResponse. It then copies that element out as a
 * document of its own and parses it into the matching message type. Having no inner validator, it
 * creates the message itself. Each failure returns an error result carrying the partly filled
 * message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// Innermost step of the artifact chains: reads the SOAP 1.1 envelope and parses the
    /// ArtifactResolve or ArtifactResponse its Body holds.
    /// </summary>
    internal class SamlSoapValidator : IValidator
    {
        private const string SoapBinding = "urn:oasis:names:tc:SAML:2.0:bindings:SOAP";
        private const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly string soapMessage;
        /// <summary>
        /// May be null; it is only copied onto the message's RootUrl.
        /// </summary>
        private readonly string rootUrl;

        /// <summary>
        /// Leaves RootUrl null, for callers that check no destination afterwards.
        /// </summary>
        public SamlSoapValidator(string soapMessage)
            : this(soapMessage, null)
        {
        }

        /// <summary>
        /// rootUrl is needed where the destination is checked afterwards.
        /// </summary>
        public SamlSoapValidator(string soapMessage, string rootUrl)
        {
            this.soapMessage = soapMessage ?? throw new ArgumentNullException(nameof(soapMessage));
            this.rootUrl = rootUrl;
        }

        public Task<SamlValidationResult> Validate()
        {
            var message = new ValidatedSamlMessage
            {
                BindingType = SoapBinding,
                RootUrl = this.rootUrl
            };

            XmlElement root;
            try
            {
                // Only XmlException is turned into an error result; any other exception propagates
                // to the caller.
                root = SamlMessage.LoadXml(this.soapMessage).DocumentElement;
            }
            catch (XmlException ex)
            {
                return Result(message, "invalid_request", "Invalid SOAP message", ex.Message);
            }

            // Both the namespace and the local name must match, so an Envelope element in any
            // other namespace is rejected.
            if (root.NamespaceURI != SoapNamespace || root.LocalName != "Envelope")
            {
                return Result(message, "invalid_request", "Invalid SOAP message", $"Received root element '{root.LocalName}' in namespace '{root.NamespaceURI}'");
            }

            // A missing Body yields null through the null-conditional. OfType skips text and
            // comment nodes, and only the first element counts, so any later element in Body is
            // ignored.
            var samlElement = root["Body", SoapNamespace]?.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            if (samlElement == null || samlElement.NamespaceURI != SamlMessage.ProtocolNamespace
                || (samlElement.LocalName != "ArtifactResolve" && samlElement.LocalName != "ArtifactResponse"))
            {
                return Result(message, "invalid_request", "SOAP Body holds no ArtifactResolve or ArtifactResponse");
            }

            // The SAML message is kept as a document of its own: the signature step checks it,
            // and a resolved ArtifactResponse is handed on to the chains that read what it carries.
            message.RawSamlMessage = SamlMessage.GetStandaloneXml(samlElement);
            // SOAP adds no encoding to undo, so the decoded form equals the raw one; later steps,
            // such as the signature check, read DecodedRawSamlMessage.
            message.DecodedRawSamlMessage = message.RawSamlMessage;

            // The element name picks both the parser and the error text, matching the strings
            // InvalidMessageError gives for these types.
            var isResolve = samlElement.LocalName == "ArtifactResolve";
            try
            {
                message.Message = isResolve
                    ? new SamlArtifactResolutionRequest(message.RawSamlMessage)
                    : new SamlArtifactResponse(message.RawSamlMessage);
            }
            catch (Exception ex)
            {
                // Any exception from either constructor becomes an error result whose description
                // is the exception's message.
                return Result(message, isResolve ? "Invalid SAML ArtifactResolve Request" : "Invalid SAML ArtifactResponse", ex.Message);
            }

            return Task.FromResult(new SamlValidationResult(message));
        }

        /// <summary>
        /// Wraps a failure in a completed task, since this step awaits nothing.
        /// </summary>
        private static Task<SamlValidationResult> Result(ValidatedSamlMessage message, string error, string errorDescription, string debugDetails = null)
        {
            return Task.FromResult(new SamlValidationResult(message, error, errorDescription, debugDetails));
        }
    }
}
