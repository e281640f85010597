/*
 * Checks which stored artifacts the artifact response generator will resolve, and what it puts in
 * the response. Each row may store one artifact under "art" in an in-memory store. It then asks
 * the generator to resolve "art" for the SP and parses the returned SOAP envelope to read the
 * ArtifactResponse status and look for the wrapped LogoutRequest. It also checks what the
 * recording signer saw, and that the store no longer holds the artifact afterwards. One Fakes
 * instance serves as clock, time comparer, certificate store and signer, so the test can inspect
 * it after the call.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Generators;
using Cydetra.Saml.MessageSerialization;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.IdentityProvider.Tests;

public class GeneratorTests
{
    private const string ProtocolNs = "urn:oasis:names:tc:SAML:2.0:protocol";
    private const string SpEntityId = "https://sp.example";
    /// <summary>
    /// The fake clock always returns this instant, so the expiry offsets in the theory rows count
    /// from it. For example, -10 gives an expiry of 09:59:50.
    /// </summary>
    private static readonly DateTime Now = new DateTime(2025, 1, 1, 10, 0, 0, DateTimeKind.Utc);

    // The artifact resolution flow test resolves a fresh artifact once; these are the rules on
    // which stored artifact may be resolved at all.
    [Theory]
    [InlineData(SpEntityId, -10, true)] // expired, but within the 30 s tolerance
    [InlineData(null, 60, false)] // unknown
    [InlineData(SpEntityId, -60, false)] // expired beyond the tolerance
    [InlineData("https://other.example", 60, false)] // issued to another entity
    public async Task Artifact_resolves_only_while_valid_and_for_its_entity(string? issuedTo, int expiresInSeconds, bool resolves)
    {
        var fakes = new Fakes();
        var store = new SamlInMemoryArtifactStore();
        // A null issuer stands for the unknown artifact: nothing is stored, so the generator finds
        // no artifact under "art".
        if (issuedTo != null)
        {
            await store.Store("art", Data(issuedTo, Now.AddSeconds(expiresInSeconds)));
        }

        // The resolve request always comes from SpEntityId. The "other.example" row is therefore
        // an issuer mismatch and not an unknown artifact.
        var result = await CreateGenerator(fakes, store).CreateSoapBindingResponse(Resolve(SpEntityId), "https://idp.example");

        var response = ArtifactResponse(result);
        Assert.Equal(resolves ? "urn:oasis:names:tc:SAML:2.0:status:Success" : "urn:oasis:names:tc:SAML:2.0:status:Requester", StatusCode(response));
        // The XmlElement indexer yields null when the ArtifactResponse has no LogoutRequest child
        // in the protocol namespace.
        Assert.Equal(resolves, response["LogoutRequest", ProtocolNs] != null);
        // The signature is made once the stored message is inside, so it covers it.
        Assert.Equal(resolves, fakes.SignedXml.Contains("_lr1"));
        // Used once, whatever the outcome.
        Assert.Null(await store.Get("art"));
    }

    /// <summary>
    /// Fakes is passed for every service it implements. A tolerance of 30 s is the bound the rows
    /// straddle: with the fake comparer, an expiry 10 s past differs from now by 10 s, which is not
    /// over 30, while an expiry 60 s past exceeds it.
    /// </summary>
    private static SamlBaseArtifactResponseGenerator CreateGenerator(Fakes fakes, ISamlArtifactStore store)
    {
        // The binding and encryption services are not used.
        return new SamlBaseArtifactResponseGenerator(
            null, fakes, null, fakes, fakes, fakes, store,
            new SamlOptions { TimeComparisonTolerance = 30 },
            new SigningOptions(),
            NullLogger<ISamlArtifactResponseGenerator>.Instance,
            new SamlMessageXmlSerializer());
    }

    /// <summary>
    /// The message ID "_lr1" is the marker the test looks for in the signed XML. CreationTime is
    /// one minute before Expiration.
    /// </summary>
    private static SamlArtifactData Data(string entityId, DateTime expiration) => new SamlArtifactData
    {
        EntityId = entityId,
        Message = "<saml2p:LogoutRequest xmlns:saml2p=\"urn:oasis:names:tc:SAML:2.0:protocol\" ID=\"_lr1\" />",
        MessageType = "LogoutRequest",
        CreationTime = expiration.AddMinutes(-1),
        Expiration = expiration
    };

    private static ValidatedSamlMessage Resolve(string issuer) => new ValidatedSamlMessage
    {
        Message = new SamlArtifactResolutionRequest { Id = new Saml2Id("_resolve1"), Issuer = new EntityId(issuer), Artifact = "art" }
    };

    /// <summary>
    /// Reads the SOAP 1.1 Body and returns its ArtifactResponse child.
    /// </summary>
    private static XmlElement ArtifactResponse(GeneratedSoapMessage message)
    {
        var envelope = new XmlDocument();
        envelope.LoadXml(message.SoapEnvelope);
        var body = envelope.DocumentElement["Body", "http://schemas.xmlsoap.org/soap/envelope/"];
        return body["ArtifactResponse", ProtocolNs];
    }

    private static string StatusCode(XmlElement response) =>
        response["Status", ProtocolNs]["StatusCode", ProtocolNs].GetAttribute("Value");

    /// <summary>
    /// Stand-ins for the clock, the tolerance and the signing key; the signer records what it signs.
    /// </summary>
    private sealed class Fakes : ISamlSigningService, IDateTimeService, ISamlTimeComparer, ISamlSigningCertificateStore
    {
        /// <summary>
        /// Holds the OuterXml of the last element passed to Sign, and stays null until Sign is
        /// called.
        /// </summary>
        public string SignedXml { get; private set; }

        /// <summary>
        /// Returns the element unchanged, so no signature is actually added; only the recorded XML
        /// matters.
        /// </summary>
        public XmlElement Sign(XmlElement element, X509Certificate2 certificate, SigningOptions options)
        {
            SignedXml = element.OuterXml;
            return element;
        }

        public DateTimeOffset GetCurrentUtcDateTime() => new DateTimeOffset(Now);

        /// <summary>
        /// The comparison is strict. With time 09:59:00, comparedTo 10:00:00 and a tolerance of 30,
        /// the difference is 60 &gt; 30, so the result is true; at exactly 30 s it is false.
        /// </summary>
        public bool IsBefore(DateTime time, DateTime comparedTo, int toleranceInSeconds) => (comparedTo - time).TotalSeconds > toleranceInSeconds;

        public bool IsAfter(DateTime time, DateTime comparedTo, int toleranceInSeconds) => (time - comparedTo).TotalSeconds > toleranceInSeconds;

        public Task<X509Certificate2> GetSigningCertificate() => Task.FromResult<X509Certificate2>(null);

        public Task<IEnumerable<SamlSecurityKey>> GetValidationKeys() => Task.FromResult<IEnumerable<SamlSecurityKey>>(null);
    }
}
