using System;
using System.Xml;
using Microsoft.IdentityModel.Tokens.Saml2;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// A SAML request: an AuthnRequest or a LogoutRequest, read from its XML or built to be sent.
    /// </summary>
    public class SamlRequest : SamlMessage
    {
        public SamlRequest()
        {
        }

        /// <summary>
        /// Parses an AuthnRequest or LogoutRequest. Malformed XML throws an XmlException, any other
        /// root element a SamlException.
        /// </summary>
        public SamlRequest(string xml)
        {
            this.ReadRequest(LoadProtocolElement(xml, "AuthnRequest", "LogoutRequest"));
        }

        /// <summary>
        /// ForceAuthn: the user must authenticate again even with a session.
        /// </summary>
        public bool ForceAuthentication { get; set; }

        public SamlNameIdPolicy NameIdPolicy { get; set; }

        /// <summary>
        /// Binding the response should be sent with; null when the request names none.
        /// </summary>
        public string ProtocolBinding { get; set; }

        public Uri AssertionConsumerServiceUrl { get; set; }

        /// <summary>
        /// AssertionConsumerServiceIndex (the name keeps its historical spelling).
        /// </summary>
        public int? AssertionConsumimgServiceIndex { get; set; }

        /// <summary>
        /// Subject an AuthnRequest asks the assertion to be about.
        /// </summary>
        public Saml2Subject Subject { get; set; }

        /// <summary>
        /// Principal a LogoutRequest logs out.
        /// </summary>
        public Saml2NameIdentifier NameId { get; set; }

        /// <summary>
        /// Time after which a LogoutRequest expires, as written in the message.
        /// </summary>
        public string NotOnOrAfter { get; set; }

        /// <summary>
        /// Reason URI of a LogoutRequest.
        /// </summary>
        public string Reason { get; set; }

        /// <summary>
        /// Reads the message fields and those of an AuthnRequest or LogoutRequest; each kind simply
        /// lacks the other's attributes and elements.
        /// </summary>
        private protected void ReadRequest(XmlElement root)
        {
            this.ReadMessage(root);

            // AuthnRequest
            var forceAuthn = GetAttribute(root, "ForceAuthn");
            this.ForceAuthentication = forceAuthn != null && XmlConvert.ToBoolean(forceAuthn);
            this.ProtocolBinding = GetAttribute(root, "ProtocolBinding");

            var acsUrl = GetAttribute(root, "AssertionConsumerServiceURL");
            this.AssertionConsumerServiceUrl = acsUrl != null ? new Uri(acsUrl) : null;

            var acsIndex = GetAttribute(root, "AssertionConsumerServiceIndex");
            this.AssertionConsumimgServiceIndex = acsIndex != null ? XmlConvert.ToInt32(acsIndex) : null;

            var nameIdPolicy = root["NameIDPolicy", ProtocolNamespace];
            if (nameIdPolicy != null)
            {
                this.NameIdPolicy = new SamlNameIdPolicy { Format = GetAttribute(nameIdPolicy, "Format") };
            }

            // Only a plain NameID is read; a subject identified otherwise (BaseID, EncryptedID)
            // is left out, so no particular subject is requested.
            var subjectNameId = root["Subject", AssertionNamespace]?["NameID", AssertionNamespace];
            this.Subject = subjectNameId != null ? new Saml2Subject(ReadNameId(subjectNameId)) : null;

            // LogoutRequest
            var nameId = root["NameID", AssertionNamespace];
            this.NameId = nameId != null ? ReadNameId(nameId) : null;
            this.NotOnOrAfter = GetAttribute(root, "NotOnOrAfter");
            this.Reason = GetAttribute(root, "Reason");
        }
    }
}
