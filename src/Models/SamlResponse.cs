using System.Xml;
using Microsoft.IdentityModel.Tokens.Saml2;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// A SAML status response: a Response or a LogoutResponse, read from its XML or built to be
    /// sent.
    /// </summary>
    public class SamlResponse : SamlMessage
    {
        public SamlResponse()
        {
        }

        /// <summary>
        /// Parses a Response or LogoutResponse. Malformed XML throws an XmlException, any other root
        /// element or a missing Status a SamlException.
        /// </summary>
        public SamlResponse(string xml)
        {
            this.ReadResponse(LoadProtocolElement(xml, "Response", "LogoutResponse"));
        }

        /// <summary>
        /// ID of the request answered; null for an unsolicited response.
        /// </summary>
        public Saml2Id InResponseTo { get; set; }

        public SamlResponseStatus Status { get; set; }

        /// <summary>
        /// Assertion of a Response being built; assertions of received responses are not read.
        /// </summary>
        public Saml2Assertion Assertion { get; set; }

        /// <summary>
        /// Reads the fields every status response has: those of a message, InResponseTo and Status.
        /// </summary>
        private protected void ReadResponse(XmlElement root)
        {
            this.ReadMessage(root);

            var inResponseTo = GetAttribute(root, "InResponseTo");
            this.InResponseTo = inResponseTo != null ? new Saml2Id(inResponseTo) : null;
            this.Status = ReadStatus(root);
        }
    }
}
