/*
 * Tests the message model constructors that parse raw SAML XML. An AuthnRequest is read into its
 * fields, and a status response keeps only its top-level code. An ArtifactResponse exposes its
 * inner message as standalone XML, and a wrapper exposes the AuthnRequest it carries. Malformed
 * input throws. Each test passes a string to a constructor and asserts on the resulting
 * properties; no services are involved.
 */
using System;
using System.Xml;
using Cydetra.Saml.Exceptions;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.IdentityProvider.Tests
{
    /// <summary>
    /// Reading received SAML protocol messages into the message models.
    /// </summary>
    public class MessageParsingTests
    {
        /// <summary>
        /// These are the prefix declarations shared by the samples, so the saml2p and saml2
        /// prefixes resolve.
        /// </summary>
        private const string Namespaces =
            "xmlns:saml2p=\"urn:oasis:names:tc:SAML:2.0:protocol\" xmlns:saml2=\"urn:oasis:names:tc:SAML:2.0:assertion\"";

        /// <summary>
        /// The Issuer text is padded with spaces; the field test expects it trimmed. The same
        /// string is also embedded inside an ArtifactResponse by the wrapper test.
        /// </summary>
        private const string AuthnRequest =
            "<saml2p:AuthnRequest " + Namespaces + " ID=\"_req1\" Version=\"2.0\" IssueInstant=\"2024-05-01T10:00:00Z\"" +
            " Destination=\"https://idp.example/saml/sso\" ForceAuthn=\"true\"" +
            " ProtocolBinding=\"urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST\"" +
            " AssertionConsumerServiceURL=\"https://sp.example/acs\" AssertionConsumerServiceIndex=\"2\">" +
            "<saml2:Issuer> https://sp.example </saml2:Issuer>" +
            "<saml2:Subject><saml2:NameID Format=\"urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress\">" +
            "alice@example.com</saml2:NameID></saml2:Subject>" +
            "<saml2p:NameIDPolicy Format=\"urn:oasis:names:tc:SAML:2.0:nameid-format:persistent\" AllowCreate=\"true\"/>" +
            "</saml2p:AuthnRequest>";

        [Fact]
        public void AuthnRequest_IsReadWithItsFields()
        {
            var request = new SamlRequest(AuthnRequest);

            Assert.Equal("AuthnRequest", request.Type);
            Assert.Equal("_req1", request.Id.Value);
            // IssueInstant is kept as the original string, not converted to a DateTime.
            Assert.Equal("2024-05-01T10:00:00Z", request.IssueInstant);
            // OriginalString is compared so that any normalisation done by Uri cannot affect the
            // assertion.
            Assert.Equal("https://idp.example/saml/sso", request.Destination.OriginalString);
            // The surrounding whitespace of the Issuer element is gone, so the parser trims the
            // issuer text.
            Assert.Equal("https://sp.example", request.Issuer.Id);
            Assert.True(request.ForceAuthentication);
            Assert.Equal("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", request.ProtocolBinding);
            Assert.Equal("https://sp.example/acs", request.AssertionConsumerServiceUrl.OriginalString);
            // The value 2 comes from the AssertionConsumerServiceIndex attribute.
            Assert.Equal(2, request.AssertionConsumimgServiceIndex);
            Assert.Equal("urn:oasis:names:tc:SAML:2.0:nameid-format:persistent", request.NameIdPolicy.Format);
            Assert.Equal("alice@example.com", request.Subject.NameId.Value);
            Assert.Equal("urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress", request.Subject.NameId.Format.OriginalString);
        }

        [Fact]
        public void StatusResponse_KeepsTheTopLevelStatusCodeAndItsMessage()
        {
            // The status carries a nested code: Requester at the top, with RequestDenied inside
            // it.
            var response = new SamlResponse(
                $"<saml2p:LogoutResponse {Namespaces} ID=\"_res1\" InResponseTo=\"_req1\" Version=\"2.0\" IssueInstant=\"2024-05-01T10:00:00Z\">" +
                "<saml2:Issuer>https://sp.example</saml2:Issuer>" +
                "<saml2p:Status><saml2p:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Requester\">" +
                "<saml2p:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:RequestDenied\"/></saml2p:StatusCode>" +
                "<saml2p:StatusMessage>Unknown session</saml2p:StatusMessage></saml2p:Status></saml2p:LogoutResponse>");

            Assert.Equal("_req1", response.InResponseTo.Value);
            // Only the outer StatusCode is kept; the nested RequestDenied is not what StatusCode
            // returns.
            Assert.Equal("urn:oasis:names:tc:SAML:2.0:status:Requester", response.Status.StatusCode);
            Assert.Equal("Unknown session", response.Status.StatusMessage);
            // IsSuccess is false because the top-level code is Requester, not Success.
            Assert.False(response.Status.IsSuccess);
        }

        [Fact]
        public void ArtifactResponse_CarriesItsInnerMessageAsADocumentOfItsOwn()
        {
            // The prefixes are declared only on the ArtifactResponse, as SPs commonly send it.
            var response = new SamlArtifactResponse(
                "<saml2p:ArtifactResponse " + Namespaces + " ID=\"_art1\" InResponseTo=\"_ar1\" Version=\"2.0\" IssueInstant=\"2024-05-01T10:00:00Z\">" +
                "<saml2:Issuer>https://sp.example</saml2:Issuer>" +
                "<saml2p:Status><saml2p:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\"/></saml2p:Status>" +
                "<saml2p:LogoutResponse ID=\"_lr1\" InResponseTo=\"_lo1\" Version=\"2.0\" IssueInstant=\"2024-05-01T10:00:00Z\">" +
                "<saml2:Issuer>https://sp.example</saml2:Issuer>" +
                "<saml2p:Status><saml2p:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\"/></saml2p:Status>" +
                "</saml2p:LogoutResponse></saml2p:ArtifactResponse>");

            // A status response like any other, which is what ServiceProviderValidator accepts.
            Assert.IsAssignableFrom<SamlResponse>(response);
            // Type and InResponseTo describe the outer ArtifactResponse ("_ar1"). SamlMessageType
            // names the carried message, whose own InResponseTo is "_lo1".
            Assert.Equal("ArtifactResponse", response.Type);
            Assert.Equal("_ar1", response.InResponseTo.Value);
            Assert.True(response.Status.IsSuccess);
            Assert.Equal("LogoutResponse", response.SamlMessageType);

            // Namespaces in scope where the message sat are declared on its own root, so it stays
            // the same XML (and a signature over it stays valid) once cut out.
            var inner = new XmlDocument();
            // Loading the cut-out XML on its own would throw an XmlException if the saml2 prefix
            // were left undeclared.
            inner.LoadXml(response.SamlMessageXml);
            Assert.True(inner.DocumentElement.HasAttribute("xmlns:saml2"));
            Assert.Equal("_lo1", new SamlResponse(response.SamlMessageXml).InResponseTo.Value);
        }

        [Fact]
        public void ArtifactRequestWrapper_IsReadAsTheAuthnRequestItCarries()
        {
            // The outer Issuer is other.example but the carried AuthnRequest's is sp.example. Each
            // property the test checks reads the inner request.
            var wrapper = new SamlArtifactRequestWrapper(
                "<saml2p:ArtifactResponse " + Namespaces + " ID=\"_art1\" InResponseTo=\"_ar1\" Version=\"2.0\" IssueInstant=\"2024-05-01T10:00:00Z\">" +
                "<saml2:Issuer>https://other.example</saml2:Issuer>" +
                "<saml2p:Status><saml2p:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\"/></saml2p:Status>" +
                AuthnRequest + "</saml2p:ArtifactResponse>");

            Assert.Equal("AuthnRequest", wrapper.Type);
            Assert.Equal("_req1", wrapper.Id.Value);
            Assert.Equal("https://sp.example", wrapper.Issuer.Id);
            Assert.Equal("https://sp.example/acs", wrapper.AssertionConsumerServiceUrl.OriginalString);
            // SamlRequestXml parses again as a request, so it is complete XML on its own.
            Assert.Equal("_req1", new SamlRequest(wrapper.SamlRequestXml).Id.Value);
        }

        /// <summary>
        /// The kind column picks the constructor, and the expected column the exact exception type.
        /// </summary>
        [Theory]
        // A DTD could expand entities, so it is refused.
        [InlineData("request", "<!DOCTYPE x [<!ENTITY e \"e\">]><saml2p:AuthnRequest xmlns:saml2p=\"urn:oasis:names:tc:SAML:2.0:protocol\" ID=\"_a\"/>", typeof(XmlException))]
        // The right local name outside the protocol namespace.
        [InlineData("request", "<AuthnRequest ID=\"_a\"/>", typeof(SamlException))]
        // A protocol element of another kind.
        [InlineData("request", "<saml2p:Response xmlns:saml2p=\"urn:oasis:names:tc:SAML:2.0:protocol\" ID=\"_a\"/>", typeof(SamlException))]
        // A response must carry a Status.
        [InlineData("response", "<saml2p:LogoutResponse xmlns:saml2p=\"urn:oasis:names:tc:SAML:2.0:protocol\" ID=\"_a\"/>", typeof(SamlException))]
        // An ArtifactResolve must name the artifact to resolve.
        [InlineData("resolve", "<saml2p:ArtifactResolve xmlns:saml2p=\"urn:oasis:names:tc:SAML:2.0:protocol\" ID=\"_a\"/>", typeof(SamlException))]
        // An ArtifactResponse that carries no request.
        [InlineData("wrapper", "<saml2p:ArtifactResponse xmlns:saml2p=\"urn:oasis:names:tc:SAML:2.0:protocol\" ID=\"_a\"><saml2p:Status><saml2p:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\"/></saml2p:Status></saml2p:ArtifactResponse>", typeof(SamlException))]
        public void MalformedMessage_Throws(string kind, string xml, Type expected)
        {
            // Any kind not named in the switch, here "wrapper", goes to
            // SamlArtifactRequestWrapper.
            Func<object> parse = kind switch
            {
                "request" => () => new SamlRequest(xml),
                "response" => () => new SamlResponse(xml),
                "resolve" => () => new SamlArtifactResolutionRequest(xml),
                _ => () => new SamlArtifactRequestWrapper(xml)
            };

            // xUnit's Assert.Throws requires the exact type, so a subclass of XmlException or
            // SamlException would fail the row.
            Assert.Throws(expected, parse);
        }
    }
}
