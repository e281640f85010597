/*
 * Tests each validation step on its own, feeding it either through the real request decoder or
 * through Fixed, which hands over a prepared ValidatedSamlMessage. Each validator takes the step
 * before it as its last constructor argument, so a chain is built inside out. The tests assert on
 * IsError, ErrorDescription and the message that comes out. Helper methods write logout requests,
 * artifact responses and SOAP envelopes as strings with times relative to now, and encode them as
 * each binding would. SignatureService and UserNameIdValidator are small replacements for
 * dependencies that some steps need.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Validation;
using Cydetra.Saml.Validation.Validators;

namespace Cydetra.Saml.IdentityProvider.Tests
{
    /// <summary>
    /// The steps of the validation chains: decoding by binding, and each step's rejection.
    /// </summary>
    public class ValidatorTests
    {
        /// <summary>
        /// SAML 2.0 binding URNs, passed in as the binding argument and expected back unchanged in
        /// BindingType.
        /// </summary>
        private const string Redirect = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
        private const string Post = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
        private const string Artifact = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact";
        private const string Namespaces =
            "xmlns:saml2p=\"urn:oasis:names:tc:SAML:2.0:protocol\" xmlns:saml2=\"urn:oasis:names:tc:SAML:2.0:assertion\"";
        private const string Issuer = "<saml2:Issuer>https://sp.example</saml2:Issuer>";
        private const string Success = "<saml2p:Status><saml2p:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\"/></saml2p:Status>";

        /// <summary>
        /// Formats an instant relative to the current UTC time in whole seconds with a Z suffix, so
        /// time-window tests hold whenever they run; a negative argument gives a past instant.
        /// </summary>
        private static string Time(double minutesFromNow) =>
            DateTime.UtcNow.AddMinutes(minutesFromNow).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        /// <summary>
        /// The attributes text replaces the default ID attribute, so an empty string drops the ID;
        /// an empty issuer drops the Issuer element. issuedMinutesAgo is negated before Time, so 10
        /// gives an instant ten minutes in the past and -10 gives one ten minutes ahead.
        /// </summary>
        private static string LogoutRequest(string attributes = "ID=\"_lo1\"", string issuer = Issuer, double issuedMinutesAgo = 0, string nameId = "alice") =>
            $"<saml2p:LogoutRequest {Namespaces} {attributes} Version=\"2.0\" IssueInstant=\"{Time(-issuedMinutesAgo)}\">" +
            $"{issuer}<saml2:NameID>{nameId}</saml2:NameID></saml2p:LogoutRequest>";

        /// <summary>
        /// Wraps a message in an ArtifactResponse that answers _resolve1, with a Success status
        /// ahead of the carried message.
        /// </summary>
        private static string ArtifactResponse(string inner) =>
            $"<saml2p:ArtifactResponse {Namespaces} ID=\"_ar1\" InResponseTo=\"_resolve1\" Version=\"2.0\" IssueInstant=\"{Time(0)}\">" +
            $"{Issuer}{Success}{inner}</saml2p:ArtifactResponse>";

        /// <summary>
        /// Puts the message as the only child of a SOAP 1.1 Body, the form the SOAP and artifact
        /// validators read.
        /// </summary>
        private static string Soap(string body) =>
            $"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>{body}</s:Body></s:Envelope>";

        private static string Base64(string xml) => Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));

        /// <summary>
        /// Raw DEFLATE followed by base64, the encoding the redirect binding uses for a message.
        /// </summary>
        private static string Deflate(string xml)
        {
            using var output = new MemoryStream();
            // Disposing the DeflateStream before ToArray writes its final block; reading output
            // while the stream was still open would return truncated data.
            using (var deflate = new DeflateStream(output, CompressionLevel.Optimal))
            {
                deflate.Write(Encoding.UTF8.GetBytes(xml));
            }

            return Convert.ToBase64String(output.ToArray());
        }

        /// <summary>
        /// POST form of a request: the message is plain base64 without deflate, and this decoder is
        /// the starting point that CoreParameterValidator and later steps wrap.
        /// </summary>
        private static SamlRequestValidator Posted(string xml, ClaimsPrincipal subject = null) =>
            new SamlRequestValidator(new NameValueCollection { { "SAMLRequest", Base64(xml) } }, Post, "https://idp.example/saml/slo", "https://idp.example", "https://idp.example", subject);

        /// <summary>
        /// Skips decoding and lookup by giving later steps an already parsed message with a known
        /// service provider attached.
        /// </summary>
        private static ValidatedSamlMessage WithServiceProvider(string xml, string binding = Post) =>
            new ValidatedSamlMessage { BindingType = binding, DecodedRawSamlMessage = xml, Message = new SamlRequest(xml), ServiceProvider = new ServiceProvider { EntityId = "https://sp.example" } };

        // POST decoding is a flow's path; the redirect case also checks that its query signature is kept.
        [Theory]
        [InlineData(Redirect)]
        [InlineData(Artifact)]
        public async Task RequestValidator_DecodesTheMessageOfEachBinding(string binding)
        {
            // The artifact binding passes the ArtifactResponse XML with the logout request inside
            // as is; only the redirect binding deflates.
            var xml = binding == Artifact ? ArtifactResponse(LogoutRequest()) : LogoutRequest();
            var encoded = binding == Redirect ? Deflate(xml) : xml;
            var parameters = new NameValueCollection
            {
                { binding == Artifact ? "ArtifactResponse" : "SAMLRequest", encoded },
                { "RelayState", "state1" }, { "SigAlg", "alg" }, { "Signature", "sig" }
            };

            var result = await new SamlRequestValidator(parameters, binding, "https://idp.example/saml/slo?x", "https://idp.example", "https://idp.example", null).Validate();

            Assert.False(result.IsError);
            Assert.Equal(xml, result.ValidatedMessage.DecodedRawSamlMessage);
            // RawSamlMessage keeps the parameter as received, while DecodedRawSamlMessage holds
            // the XML after base64 decoding and inflating.
            Assert.Equal(encoded, result.ValidatedMessage.RawSamlMessage);
            Assert.Equal("state1", result.ValidatedMessage.RelayState);
            Assert.Equal(binding, result.ValidatedMessage.BindingType);
            // Only the redirect binding signs the query string.
            Assert.Equal(binding == Redirect ? "sig" : null, result.ValidatedMessage.Signature);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("not base64 !")]
        public async Task RequestValidator_RejectsAMissingOrUndecodableMessage(string? value)
        {
            // A null value adds the key with no value, so the parameter is present but unusable;
            // the other case is text that is not valid base64.
            var parameters = new NameValueCollection { { "SAMLRequest", value } };

            var result = await new SamlRequestValidator(parameters, Redirect, "https://idp.example/saml/slo", null, null, null).Validate();

            Assert.True(result.IsError);
        }

        [Theory]
        [InlineData("", Issuer, "SAMLRequest is missing ID")]
        [InlineData("ID=\"_lo1\"", "", "SAMLRequest is missing issuer")]
        public async Task CoreParameters_MissingIdOrIssuer_IsAnError(string attributes, string issuer, string description)
        {
            // The expected description names which of the two is missing, so each case checks that
            // the step reports the right one.
            var result = await new CoreParameterValidator(Posted(LogoutRequest(attributes, issuer))).Validate();

            Assert.True(result.IsError);
            Assert.Equal(description, result.ErrorDescription);
        }

        [Fact]
        public async Task CoreParameters_ArtifactBinding_ParsesTheCarriedMessage()
        {
            var parameters = new NameValueCollection { { "ArtifactResponse", ArtifactResponse(LogoutRequest()) } };

            // For the artifact binding the step must read the message out of the ArtifactResponse,
            // giving the inner request's type and ID rather than the wrapper's _ar1.
            var result = await new CoreParameterValidator(new SamlRequestValidator(parameters, Artifact, "https://idp.example/saml/slo", null, null, null)).Validate();

            Assert.False(result.IsError);
            Assert.Equal("LogoutRequest", result.ValidatedMessage.Message.Type);
            Assert.Equal("_lo1", result.ValidatedMessage.Message.Id.Value);
        }

        [Theory]
        [InlineData(10)] // older than the trust length of 6 minutes
        [InlineData(-10)] // issued in the future
        public async Task IssueInstant_OutsideTheTrustWindow_IsAnError(double issuedMinutesAgo)
        {
            // With a six-minute trust length, an instant ten minutes old and one ten minutes ahead
            // both fall outside the window.
            var validator = new IssueInstantValidator(new SamlTimeComparer(), 0, TimeSpan.FromMinutes(6),
                new CoreParameterValidator(Posted(LogoutRequest(issuedMinutesAgo: issuedMinutesAgo))));

            Assert.True((await validator.Validate()).IsError);
        }

        [Fact]
        public async Task LogoutRequest_PastNotOnOrAfter_IsAnError()
        {
            // NotOnOrAfter is a minute before now, so the request is already expired when it is
            // validated.
            var validator = new SamlLogoutRequestValidator(new SamlTimeComparer(), 0, false,
                new CoreParameterValidator(Posted(LogoutRequest($"ID=\"_lo1\" NotOnOrAfter=\"{Time(-1)}\""))));

            var result = await validator.Validate();

            Assert.True(result.IsError);
            Assert.Equal("LogoutRequest has expired", result.ErrorDescription);
        }

        [Fact]
        public async Task LogoutResponse_OtherMessageType_IsAnError()
        {
            // A message of type Response is refused even with a success status, because it is not
            // a logout response.
            var message = new ValidatedSamlMessage { Message = new SamlResponse { Type = "Response", Status = new SamlResponseStatus("urn:oasis:names:tc:SAML:2.0:status:Success") } };

            var result = await new SamlLogoutResponseValidator(new Fixed(message)).Validate();

            Assert.True(result.IsError);
        }

        [Fact]
        public async Task Signature_MissingWhenRequired_IsAnError()
        {
            // SignatureService throws on any call, so the error must come from the missing
            // signature itself, before any verification is attempted.
            var validator = new SignatureValidator(true, new SignatureService(), new Fixed(WithServiceProvider(LogoutRequest())));

            Assert.True((await validator.Validate()).IsError);
        }

        [Fact]
        public async Task ArtifactMessageSignature_MissingWhenRequired_IsAnError()
        {
            var validator = new SamlArtifactMessageSignatureValidator(new SignatureService(), true, new Fixed(WithServiceProvider(LogoutRequest())));

            var result = await validator.Validate();

            Assert.True(result.IsError);
            Assert.Equal("Missing signature", result.ErrorDescription);
        }

        [Theory]
        [InlineData("alice", false)]
        [InlineData("bob", true)]
        public async Task NameId_NotTheSignedInUsers_IsAnError(string requestedNameId, bool isError)
        {
            // Only the NameID differs between the cases, and it is compared with the user NameID
            // fixed in UserNameIdValidator, so the result shows whether a mismatch is refused.
            var message = new ValidatedSamlMessage { Message = new SamlRequest(LogoutRequest(nameId: requestedNameId)) };

            var result = await new UserNameIdValidator("alice", new Fixed(message)).Validate();

            Assert.Equal(isError, result.IsError);
        }

        [Theory]
        [InlineData("https://idp.example/saml/slo", false)]
        [InlineData("https://idp.example/saml/sso", true)]
        public async Task Destination_NotThisEndpoint_IsAnError(string destination, bool isError)
        {
            var message = WithServiceProvider(LogoutRequest($"ID=\"_lo1\" Destination=\"{destination}\""));
            // With default SamlIdpOptions and this root URL the slo path counts as this endpoint,
            // so a destination at the sso path is refused.
            message.RootUrl = "https://idp.example";

            var result = await new SamlIdpDestinationValidator(new SamlIdpOptions(), new Fixed(message)).Validate();

            Assert.Equal(isError, result.IsError);
        }

        [Fact]
        public async Task Soap_BodyWithoutArtifactMessage_IsAnError()
        {
            // A logout request placed directly in the SOAP body, with no artifact message around
            // it, must be refused.
            var result = await new SamlSoapValidator(Soap(LogoutRequest())).Validate();

            Assert.True(result.IsError);
        }

        [Fact]
        public async Task ArtifactResolve_OtherMessageInTheBody_IsAnError()
        {
            // An ArtifactResponse arriving where an ArtifactResolve is expected produces Invalid
            // request type.
            var result = await new SamlArtifactResolveRequestValidator(new SamlSoapValidator(Soap(ArtifactResponse("")), "https://idp.example")).Validate();

            Assert.True(result.IsError);
            Assert.Equal("Invalid request type", result.ErrorDescription);
        }

        [Theory]
        [InlineData("_resolve1", false)]
        [InlineData("_other", true)]
        public async Task ArtifactResponse_ForAnotherRequest_IsAnError(string artifactRequestId, bool isError)
        {
            // The expected request ID is compared with the response's InResponseTo, which the
            // helper sets to _resolve1; in both cases the message is still passed on as a
            // SamlArtifactResponse.
            var validator = new SamlArtifactResponseValidator(new Saml2Id(artifactRequestId), new SamlSoapValidator(Soap(ArtifactResponse(LogoutRequest()))));

            var result = await validator.Validate();

            Assert.Equal(isError, result.IsError);
            Assert.IsType<SamlArtifactResponse>(result.ValidatedMessage.Message);
        }

        /// <summary>
        /// Starts a chain with a message as the earlier steps would have left it.
        /// </summary>
        private sealed class Fixed : IValidator
        {
            private readonly ValidatedSamlMessage message;

            public Fixed(ValidatedSamlMessage message) => this.message = message;

            /// <summary>
            /// Returns a result that carries the prepared message and no error, so the step under
            /// test starts as if every earlier step had passed.
            /// </summary>
            public Task<SamlValidationResult> Validate() => Task.FromResult(new SamlValidationResult(this.message));
        }

        /// <summary>
        /// Reached only for a message that carries a signature, which these tests do not send.
        /// </summary>
        private sealed class SignatureService : ISamlSignatureValidationService
        {
            /// <summary>
            /// Throws on any call, so a test fails loudly if a step tries to verify a signature it
            /// was never sent.
            /// </summary>
            public bool IsValidRedirectBindingSignature(string rawUrl, string messageParameter, IEnumerable<X509Certificate2> certificates) => throw new InvalidOperationException();

            public bool IsValidXmlSignature(XmlElement signedElement, IEnumerable<X509Certificate2> certificates) => throw new InvalidOperationException();
        }

        /// <summary>
        /// Fixes the signed-in user's NameID to the given value and reports no claims, so only the
        /// NameID comparison decides the result.
        /// </summary>
        private sealed class UserNameIdValidator : SamlBaseNameIdValidator
        {
            private readonly string userNameId;

            public UserNameIdValidator(string userNameId, IValidator validator)
                : base(null, true, validator) => this.userNameId = userNameId;

            protected override Task<Saml2NameIdentifier> GetUserNameId(ValidatedSamlMessage message) => Task.FromResult(new Saml2NameIdentifier(this.userNameId));

            protected override Task<IList<Claim>> GetUserClaims(ValidatedSamlMessage message) => Task.FromResult<IList<Claim>>(new List<Claim>());
        }
    }
}
