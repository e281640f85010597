using System;
using System.IO;
using System.Linq;
using System.Xml;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Exceptions;
using Microsoft.IdentityModel.Tokens.Saml2;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// Fields every SAML protocol message carries, and the XML reading its subclasses share.
    /// </summary>
    public abstract class SamlMessage
    {
        internal const string ProtocolNamespace = "urn:oasis:names:tc:SAML:2.0:protocol";
        internal const string AssertionNamespace = "urn:oasis:names:tc:SAML:2.0:assertion";
        private const string XmlnsNamespace = "http://www.w3.org/2000/xmlns/";

        public Saml2Id Id { get; set; }

        public EntityId Issuer { get; set; }

        public Uri Destination { get; set; }

        /// <summary>
        /// Local name of the message's root element, such as AuthnRequest or LogoutResponse.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// IssueInstant as written in the message (yyyy-MM-ddTHH:mm:ssZ when built here).
        /// </summary>
        public string IssueInstant { get; set; }

        /// <summary>
        /// Parses xml and returns its root, which must be a protocol element with one of the given
        /// names.
        /// </summary>
        private protected static XmlElement LoadProtocolElement(string xml, params string[] localNames)
        {
            var root = LoadXml(xml).DocumentElement;
            if (root.NamespaceURI != ProtocolNamespace || !localNames.Contains(root.LocalName))
            {
                throw new SamlException(
                    $"Expected a SAML protocol {string.Join(" or ", localNames)} but found '{root.LocalName}' in namespace '{root.NamespaceURI}'");
            }

            return root;
        }

        /// <summary>
        /// Loads a received message.
        /// </summary>
        internal static XmlDocument LoadXml(string xml)
        {
            // The message comes from outside: no DTD and no resolver, so it cannot expand entities
            // or make the server fetch anything.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            // Whitespace is kept so that signatures over the message, or over XML cut out of it,
            // still verify.
            var document = new XmlDocument { XmlResolver = null, PreserveWhitespace = true };
            using (var stringReader = new StringReader(xml))
            using (var reader = XmlReader.Create(stringReader, settings))
            {
                document.Load(reader);
            }

            return document;
        }

        /// <summary>
        /// Reads the fields of the message root: its type, ID, IssueInstant, Destination and Issuer.
        /// A missing ID or Issuer is left null for the validators to report.
        /// </summary>
        private protected void ReadMessage(XmlElement root)
        {
            this.Type = root.LocalName;

            var id = GetAttribute(root, "ID");
            // Saml2Id rejects values that are not NCNames, which makes such a message malformed.
            this.Id = id != null ? new Saml2Id(id) : null;
            this.IssueInstant = GetAttribute(root, "IssueInstant");

            var destination = GetAttribute(root, "Destination");
            this.Destination = destination != null ? new Uri(destination) : null;

            var issuer = root["Issuer", AssertionNamespace];
            // An entity ID is a URI, so surrounding whitespace is not part of it.
            this.Issuer = issuer != null ? new EntityId(issuer.InnerText.Trim()) : null;
        }

        /// <summary>
        /// Reads the Status a response must carry.
        /// </summary>
        private protected static SamlResponseStatus ReadStatus(XmlElement root)
        {
            var status = root["Status", ProtocolNamespace]
                         ?? throw new SamlException($"{root.LocalName} has no Status");
            var value = status["StatusCode", ProtocolNamespace]?.GetAttributeNode("Value")?.Value;
            if (value == null)
            {
                throw new SamlException($"{root.LocalName} Status has no StatusCode value");
            }

            // Only the top-level code is kept; a nested second-level code only refines it.
            return new SamlResponseStatus(value)
            {
                StatusMessage = status["StatusMessage", ProtocolNamespace]?.InnerText
            };
        }

        /// <summary>
        /// Reads a saml2:NameID element with its optional Format; only the value and format are
        /// compared or stored later, so the qualifiers are not read.
        /// </summary>
        private protected static Saml2NameIdentifier ReadNameId(XmlElement nameId)
        {
            var format = GetAttribute(nameId, "Format");
            return new Saml2NameIdentifier(nameId.InnerText, format != null ? new Uri(format) : null);
        }

        /// <summary>
        /// Returns the outer XML of an element taken from a larger message as a document of its
        /// own.
        /// </summary>
        internal static string GetStandaloneXml(XmlElement element)
        {
            var document = new XmlDocument { XmlResolver = null, PreserveWhitespace = true };
            var copy = (XmlElement)document.ImportNode(element, true);
            document.AppendChild(copy);

            // Namespaces declared on the enclosing elements are declared again on the copy, nearest
            // first, so its prefixes still resolve and the in-scope namespaces that canonicalisation
            // renders are the same, keeping a signature over the element valid.
            for (var ancestor = element.ParentNode as XmlElement; ancestor != null; ancestor = ancestor.ParentNode as XmlElement)
            {
                foreach (XmlAttribute attribute in ancestor.Attributes)
                {
                    if (attribute.NamespaceURI == XmlnsNamespace && !copy.HasAttribute(attribute.Name))
                    {
                        copy.SetAttributeNode((XmlAttribute)document.ImportNode(attribute, true));
                    }
                }
            }

            return copy.OuterXml;
        }

        /// <summary>
        /// An attribute's value, or null when it is absent (XmlElement.GetAttribute gives an empty
        /// string instead).
        /// </summary>
        private protected static string GetAttribute(XmlElement element, string name)
        {
            return element.GetAttributeNode(name)?.Value;
        }
    }
}
