using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Generators;
using Cydetra.Saml.MessageSerialization;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;

namespace Cydetra.Saml.IdentityProvider.Tests;

/// <summary>
/// Messages and metadata written as XML: what the service providers read.
/// </summary>
public class SerializerTests
{
    private const string ProtocolNs = "urn:oasis:names:tc:SAML:2.0:protocol";
    private const string AssertionNs = "urn:oasis:names:tc:SAML:2.0:assertion";
    private const string MetadataNs = "urn:oasis:names:tc:SAML:2.0:metadata";
    private const string DsNs = "http://www.w3.org/2000/09/xmldsig#";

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

        var serializer = new SamlMessageXmlSerializer();
        var xml = serializer.Serialize(request).OuterXml;
        var parsed = new SamlRequest(xml);

        Assert.NotNull(request.Id);
        Assert.Equal(request.Id.Value, parsed.Id.Value);
        // Serialised again (for the artifact store, then the log), the message keeps its ID.
        Assert.Equal(xml, serializer.Serialize(request).OuterXml);
        Assert.Equal("LogoutRequest", parsed.Type);
        Assert.Equal("alice", parsed.NameId.Value);
        Assert.Equal("urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified", parsed.NameId.Format.OriginalString);
        Assert.Equal("urn:oasis:names:tc:SAML:2.0:logout:user", parsed.Reason);
        Assert.Equal("2025-01-01T10:02:00Z", parsed.NotOnOrAfter);
        Assert.Equal("https://sp.example/slo", parsed.Destination.OriginalString);
        Assert.Equal("https://idp.example", parsed.Issuer.Id);
    }

    [Fact]
    public void Response_carries_its_assertion_without_an_empty_attribute_statement()
    {
        var assertion = new Saml2Assertion(new Saml2NameIdentifier("https://idp.example"))
        {
            Subject = new Saml2Subject(new Saml2NameIdentifier("alice"))
        };
        // A user without mapped claims: the statement has no attribute.
        assertion.Statements.Add(new Saml2AttributeStatement(new List<Saml2Attribute>()));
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

        var written = document.DocumentElement["Assertion", AssertionNs];
        Assert.Equal(assertion.Id.Value, written.GetAttribute("ID"));
        Assert.Equal("alice", written["Subject", AssertionNs]["NameID", AssertionNs].InnerText);
        Assert.NotNull(written["AuthnStatement", AssertionNs]);
        Assert.Null(written["AttributeStatement", AssertionNs]);
        // The schema puts the assertion after the Status.
        Assert.Equal("Status", written.PreviousSibling.LocalName);

        var parsed = new SamlResponse(document.OuterXml);
        Assert.Equal("_req1", parsed.InResponseTo.Value);
        Assert.True(parsed.Status.IsSuccess);
    }

    [Fact]
    public async Task Metadata_lists_keys_endpoints_and_the_indexed_ars_in_schema_order()
    {
        using var rsa = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=idp", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var generator = new IdentityProviderMetadataGenerator(
            new SamlIdpOptions { WantAuthenticationRequestsSigned = true },
            new CertificateStore(certificate));
        var descriptor = await generator.GenerateMetadata("https://idp.example", "https://idp.example/issuer");

        var xml = new XmlDocument();
        xml.LoadXml(await new SamlMetadataSerializer().Serialize(descriptor));

        var entity = xml.DocumentElement;
        Assert.Equal("EntityDescriptor", entity.LocalName);
        Assert.Equal(MetadataNs, entity.NamespaceURI);
        Assert.Equal("https://idp.example/issuer", entity.GetAttribute("entityID"));

        var idp = entity["IDPSSODescriptor", MetadataNs];
        Assert.Equal(ProtocolNs, idp.GetAttribute("protocolSupportEnumeration"));
        Assert.Equal("true", idp.GetAttribute("WantAuthnRequestsSigned"));

        var key = idp["KeyDescriptor", MetadataNs];
        Assert.Equal("signing", key.GetAttribute("use"));
        Assert.Equal(
            Convert.ToBase64String(certificate.RawData),
            key["KeyInfo", DsNs]["X509Data", DsNs]["X509Certificate", DsNs].InnerText);

        var ars = idp["ArtifactResolutionService", MetadataNs];
        Assert.Equal("0", ars.GetAttribute("index"));
        Assert.Equal("urn:oasis:names:tc:SAML:2.0:bindings:SOAP", ars.GetAttribute("Binding"));
        Assert.Equal("https://idp.example/saml/ars", ars.GetAttribute("Location"));

        var children = idp.ChildNodes.OfType<XmlElement>().ToList();
        Assert.Equal(
            new[] { "KeyDescriptor", "ArtifactResolutionService", "SingleLogoutService", "NameIDFormat", "SingleSignOnService" },
            children.Select(x => x.LocalName).Distinct());
        Assert.Equal(3, children.Count(x => x.LocalName == "SingleSignOnService" && x.GetAttribute("Location") == "https://idp.example/saml/sso"));
        Assert.Equal(3, children.Count(x => x.LocalName == "SingleLogoutService" && x.GetAttribute("Location") == "https://idp.example/saml/slo"));
        Assert.Equal(4, children.Count(x => x.LocalName == "NameIDFormat"));
    }

    private sealed class CertificateStore : ISamlSigningCertificateStore
    {
        private readonly X509Certificate2 certificate;

        public CertificateStore(X509Certificate2 certificate) => this.certificate = certificate;

        public Task<X509Certificate2> GetSigningCertificate() => Task.FromResult(certificate);

        public Task<IEnumerable<SamlSecurityKey>> GetValidationKeys() => Task.FromResult<IEnumerable<SamlSecurityKey>>(
            new[] { new SamlSecurityKey(new X509SecurityKey(certificate), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256") });
    }
}
