/*
 * Checks the XML that SamlMessageXmlSerializer writes for outgoing SAML messages. Each test builds
 * a message in memory, serialises it, and reads the result back, either through the SamlRequest
 * and SamlResponse string constructors or by walking the XmlDocument that was produced. The logout
 * request test requires serialising to give an ID-less request an ID once and to keep it on later
 * calls. The response test requires the assertion to sit after Status and drops any attribute
 * statement that holds no attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.MessageSerialization;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.IdentityProvider.Tests;

/// <summary>
/// Messages written as XML: what the service providers read.
/// </summary>
public class SerializerTests
{
    private const string ProtocolNs = "urn:oasis:names:tc:SAML:2.0:protocol";
    /// <summary>
    /// The XmlElement indexer matches on namespace URI rather than prefix, so lookups work whatever
    /// prefix the serializer chooses to write.
    /// </summary>
    private const string AssertionNs = "urn:oasis:names:tc:SAML:2.0:assertion";

    [Fact]
    public void LogoutRequest_parses_back_with_the_id_it_was_given()
    {
        // Built as the SLO request generator builds it: without an ID.
        var request = new SamlRequest
        {
            Type = "LogoutRequest",
            Issuer = new EntityId("https://idp.example"),
            Destination = new Uri("https://sp.example/slo"),
            IssueInstant = "2025-01-01T10:00:00Z",
            NameId = new Saml2NameIdentifier("alice", new Uri("urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified")),
            NotOnOrAfter = "2025-01-01T10:02:00Z",
            Reason = "urn:oasis:names:tc:SAML:2.0:logout:user"
        };

        // One serializer and one request object are used for both Serialize calls, so the second
        // call sees the request exactly as the first one left it.
        var serializer = new SamlMessageXmlSerializer();
        var xml = serializer.Serialize(request).OuterXml;
        var parsed = new SamlRequest(xml);

        // The request was built with no Id, so a non-null Id here means Serialize assigned one to
        // the request object itself; the next line ties that same value to the ID written into the
        // XML.
        Assert.NotNull(request.Id);
        Assert.Equal(request.Id.Value, parsed.Id.Value);
        // Serialised again (for the artifact store, then the log), the message keeps its ID.
        Assert.Equal(xml, serializer.Serialize(request).OuterXml);
        Assert.Equal("LogoutRequest", parsed.Type);
        Assert.Equal("alice", parsed.NameId.Value);
        // OriginalString compares the format URI exactly as written, not in the normalised form
        // Uri may produce.
        Assert.Equal("urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified", parsed.NameId.Format.OriginalString);
        Assert.Equal("urn:oasis:names:tc:SAML:2.0:logout:user", parsed.Reason);
        Assert.Equal("2025-01-01T10:02:00Z", parsed.NotOnOrAfter);
        Assert.Equal("https://sp.example/slo", parsed.Destination.OriginalString);
        Assert.Equal("https://idp.example", parsed.Issuer.Id);
    }

    [Fact]
    public void Response_carries_its_assertion_without_an_empty_attribute_statement()
    {
        // Saml2Assertion creates its own ID in the constructor, and the test later reads it back
        // from assertion.Id to match the written ID attribute.
        var assertion = new Saml2Assertion(new Saml2NameIdentifier("https://idp.example"))
        {
            Subject = new Saml2Subject(new Saml2NameIdentifier("alice"))
        };
        // A user without mapped claims: the statement has no attribute.
        assertion.Statements.Add(new Saml2AttributeStatement(new List<Saml2Attribute>()));
        // The authentication statement is the statement expected to survive, so the written
        // assertion is not left empty once the attribute statement is dropped.
        assertion.Statements.Add(new Saml2AuthenticationStatement(
            new Saml2AuthenticationContext(new Uri("urn:oasis:names:tc:SAML:2.0:ac:classes:Password"))));
        var response = new SamlResponse
        {
            Id = new Saml2Id("_resp1"),
            Type = "Response",
            Issuer = new EntityId("https://idp.example"),
            IssueInstant = "2025-01-01T10:00:00Z",
            InResponseTo = new Saml2Id("_req1"),
            Status = new SamlResponseStatus("urn:oasis:names:tc:SAML:2.0:status:Success"),
            Assertion = assertion
        };

        var document = new SamlMessageXmlSerializer().Serialize(response);

        // DocumentElement is the Response; the indexer returns its first direct child named
        // Assertion in the assertion namespace, or null, so a missing assertion fails on the next
        // line.
        var written = document.DocumentElement["Assertion", AssertionNs];
        Assert.Equal(assertion.Id.Value, written.GetAttribute("ID"));
        Assert.Equal("alice", written["Subject", AssertionNs]["NameID", AssertionNs].InnerText);
        Assert.NotNull(written["AuthnStatement", AssertionNs]);
        // Null here means the serializer left out the statement with no attributes instead of
        // writing an empty element.
        Assert.Null(written["AttributeStatement", AssertionNs]);
        // The schema puts the assertion after the Status.
        Assert.Equal("Status", written.PreviousSibling.LocalName);

        // Parsing the whole document back checks that the response-level fields still read
        // correctly with the assertion embedded.
        var parsed = new SamlResponse(document.OuterXml);
        Assert.Equal("_req1", parsed.InResponseTo.Value);
        Assert.True(parsed.Status.IsSuccess);
    }
}
