using System.Linq;
using System.Xml;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.Saml.Exceptions;
using Cydetra.Saml.MessageSerialization.Interfaces;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.MessageSerialization
{
    /// <summary>
    /// Writes the messages the plug-in sends (LogoutRequest, Response, LogoutResponse, ArtifactResolve
    /// and ArtifactResponse) as SAML 2.0 protocol XML, in the element order of the SAML schemas.
    /// </summary>
    public class SamlMessageXmlSerializer : ISamlMessageXmlSerializer
    {
        private const string ProtocolNamespace = "urn:oasis:names:tc:SAML:2.0:protocol";
        private const string AssertionNamespace = "urn:oasis:names:tc:SAML:2.0:assertion";
        private const string XmlnsNamespace = "http://www.w3.org/2000/xmlns/";
        private const string ProtocolPrefix = "saml2p";
        private const string AssertionPrefix = "saml2";

        public XmlDocument Serialize(SamlMessage message)
        {
            // The single logout request generator leaves the ID unset, yet the schemas require one, a
            // signature references it and the answer's InResponseTo must name it. It is kept on the
            // message so that every serialisation of it (the stored artifact's, the one sent, the
            // one logged) carries the same ID.
            message.Id ??= new Saml2Id();

            // ArtifactResponse first: it is a SamlResponse too.
            switch (message)
            {
                case SamlArtifactResponse artifactResponse:
                    return WriteArtifactResponse(artifactResponse);
                case SamlResponse response:
                    return WriteResponse(response);
                case SamlArtifactResolutionRequest resolveRequest:
                    return WriteArtifactResolve(resolveRequest);
                case SamlRequest request when request.Type == "LogoutRequest":
                    return WriteLogoutRequest(request);
                default:
                    // An identity provider never sends an AuthnRequest.
                    throw new SamlNotSupportedException($"Cannot serialise a SAML message of type '{message.Type}' ({message.GetType().Name})");
            }
        }

        private static XmlDocument WriteLogoutRequest(SamlRequest request)
        {
            var (document, root) = CreateMessage("LogoutRequest", request);
            SetAttribute(root, "NotOnOrAfter", request.NotOnOrAfter);
            SetAttribute(root, "Reason", request.Reason);

            if (request.NameId != null)
            {
                var nameId = AppendElement(root, AssertionPrefix, "NameID", AssertionNamespace, request.NameId.Value);
                SetAttribute(nameId, "Format", request.NameId.Format?.OriginalString);
            }

            return document;
        }

        private static XmlDocument WriteResponse(SamlResponse response)
        {
            var (document, root) = CreateMessage(response.Type, response);
            SetAttribute(root, "InResponseTo", response.InResponseTo?.Value);
            AppendStatus(root, response.Status);

            if (response.Assertion != null)
            {
                // Saml2Serializer refuses an AttributeStatement without attributes (the schema asks
                // for at least one), and a user with no mapped claims gets such an empty statement.
                // It says nothing, so it is dropped rather than failing the whole sign-on.
                foreach (var statement in response.Assertion.Statements
                             .OfType<Saml2AttributeStatement>()
                             .Where(x => x.Attributes.Count == 0)
                             .ToList())
                {
                    response.Assertion.Statements.Remove(statement);
                }

                using (var writer = root.CreateNavigator().AppendChild())
                {
                    new Saml2Serializer { Prefix = AssertionPrefix }.WriteAssertion(writer, response.Assertion);
                }
            }

            return document;
        }

        private static XmlDocument WriteArtifactResolve(SamlArtifactResolutionRequest request)
        {
            var (document, root) = CreateMessage("ArtifactResolve", request);
            AppendElement(root, ProtocolPrefix, "Artifact", ProtocolNamespace, request.Artifact);

            return document;
        }

        private static XmlDocument WriteArtifactResponse(SamlArtifactResponse response)
        {
            var (document, root) = CreateMessage("ArtifactResponse", response);
            SetAttribute(root, "InResponseTo", response.InResponseTo?.Value);
            AppendStatus(root, response.Status);

            // The message stored under the artifact, as stored, so it keeps its own signature.
            if (response.SamlMessageXml != null)
            {
                var carried = SamlMessage.LoadXml(response.SamlMessageXml);
                root.AppendChild(document.ImportNode(carried.DocumentElement, true));
            }

            return document;
        }

        /// <summary>
        /// Creates the document and its root with the attributes and Issuer every protocol message
        /// shares; what is null is left out.
        /// </summary>
        private static (XmlDocument Document, XmlElement Root) CreateMessage(string localName, SamlMessage message)
        {
            var document = new XmlDocument { XmlResolver = null };
            var root = document.CreateElement(ProtocolPrefix, localName, ProtocolNamespace);
            // Declared once on the root, so the Issuer, NameID and assertion share one declaration.
            root.SetAttributeNode(document.CreateAttribute("xmlns", AssertionPrefix, XmlnsNamespace)).Value = AssertionNamespace;
            document.AppendChild(root);

            SetAttribute(root, "ID", message.Id?.Value);
            SetAttribute(root, "Version", "2.0");
            SetAttribute(root, "IssueInstant", message.IssueInstant);
            SetAttribute(root, "Destination", message.Destination?.OriginalString);

            if (message.Issuer?.Id != null)
            {
                AppendElement(root, AssertionPrefix, "Issuer", AssertionNamespace, message.Issuer.Id);
            }

            return (document, root);
        }

        private static void AppendStatus(XmlElement root, SamlResponseStatus status)
        {
            if (status == null)
            {
                return;
            }

            var statusElement = AppendElement(root, ProtocolPrefix, "Status", ProtocolNamespace, null);
            var statusCode = AppendElement(statusElement, ProtocolPrefix, "StatusCode", ProtocolNamespace, null);
            statusCode.SetAttribute("Value", status.StatusCode);

            if (status.StatusMessage != null)
            {
                AppendElement(statusElement, ProtocolPrefix, "StatusMessage", ProtocolNamespace, status.StatusMessage);
            }
        }

        private static XmlElement AppendElement(XmlElement parent, string prefix, string localName, string namespaceUri, string text)
        {
            var element = parent.OwnerDocument.CreateElement(prefix, localName, namespaceUri);
            if (text != null)
            {
                element.InnerText = text;
            }

            parent.AppendChild(element);
            return element;
        }

        private static void SetAttribute(XmlElement element, string name, string value)
        {
            if (value != null)
            {
                element.SetAttribute(name, value);
            }
        }
    }
}
