/*
 * Exercises the signing, binding, encryption and signature-validation services end to end with two
 * self-signed certificates, only one of which ever signs. Each signature test produces a message
 * through SamlSigningService or SamlBindingService. It then asks SamlSignatureValidationService to
 * verify that message with a certificate list that does or does not contain the signer, and again
 * after the signed data is altered. The encryption test decrypts by hand with
 * System.Security.Cryptography.Xml, so it pins the wire format rather than a matching decrypt
 * routine. The last test covers how the signing certificate store reacts to a key with and without
 * a certificate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.Tokens;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Exceptions;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation.Validators;

namespace Cydetra.Saml.IdentityProvider.Tests;

public class SignatureTests
{
    /// <summary>
    /// Minimal unsigned logout request with no whitespace between elements; Load preserves
    /// whitespace, so decoded output can be compared to this string character for character.
    /// </summary>
    private const string LogoutRequestXml =
        "<saml2p:LogoutRequest xmlns:saml2p=\"urn:oasis:names:tc:SAML:2.0:protocol\" xmlns:saml2=\"urn:oasis:names:tc:SAML:2.0:assertion\" " +
        "ID=\"_lr1\" Version=\"2.0\" IssueInstant=\"2025-01-01T10:00:00Z\">" +
        "<saml2:Issuer>https://sp.example</saml2:Issuer><saml2:NameID>alice</saml2:NameID></saml2p:LogoutRequest>";

    /// <summary>
    /// Static, so every test shares the same in-memory key pairs for the whole run.
    /// </summary>
    private static readonly X509Certificate2 Signer = CreateCertificate("signer");
    private static readonly X509Certificate2 Other = CreateCertificate("other");

    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own validation service.
    /// </summary>
    private readonly SamlSignatureValidationService validation = new SamlSignatureValidationService();

    [Fact]
    public async Task Signed_redirect_query_verifies_only_as_sent_and_with_the_signers_certificate()
    {
        // The returned query carries the encoded message and the relay state; the space in the
        // relay state is written as %20, which the tampering check below relies on.
        var query = await new SamlBindingService(new SamlSigningService()).CreateRedirectBindingQueryString(new RedirectBindingRequest
        {
            Message = Load(LogoutRequestXml),
            MessageParameter = "SAMLRequest",
            RelayState = "state 1",
            SigningCertificate = Signer,
            SignatureAlgorithm = SignedXml.XmlDsigRSASHA256Url
        });
        var rawUrl = "https://idp.example/saml/slo?" + query;

        // The endpoint's own decoding gets the message back.
        var parameters = new System.Collections.Specialized.NameValueCollection();
        // QueryHelpers.ParseQuery URL-decodes each value, giving the validator the decoded
        // parameters an ASP.NET Core endpoint would see.
        foreach (var pair in QueryHelpers.ParseQuery(query)) parameters.Add(pair.Key, pair.Value);
        // Decoding succeeds with the root URL, issuer and subject arguments all null.
        var decoded = await new SamlRequestValidator(parameters, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", rawUrl, null, null, null).Validate();
        Assert.Equal(LogoutRequestXml, decoded.ValidatedMessage.DecodedRawSamlMessage);

        // Verification passes when any listed certificate matches, so an unrelated certificate
        // ahead of the signer does not cause a failure.
        Assert.True(validation.IsValidRedirectBindingSignature(rawUrl, "SAMLRequest", new[] { Other, Signer }));
        Assert.False(validation.IsValidRedirectBindingSignature(rawUrl, "SAMLRequest", new[] { Other }));
        // Changing the relay state in the URL after signing must break verification, showing that
        // the signature covers the raw query text as sent, RelayState included.
        Assert.False(validation.IsValidRedirectBindingSignature(rawUrl.Replace("state%201", "state%202"), "SAMLRequest", new[] { Signer }));
    }

    [Fact]
    public void Enveloped_signature_follows_the_issuer_and_verifies_only_untouched_and_with_the_signers_certificate()
    {
        var document = Load(LogoutRequestXml);
        // Signing with default options returns the signed element; the next line expects Signature
        // directly after Issuer, the position the SAML schema requires.
        var signed = new SamlSigningService().Sign(document.DocumentElement, Signer, new SigningOptions());

        Assert.Equal("Signature", signed["Issuer", "urn:oasis:names:tc:SAML:2.0:assertion"].NextSibling.LocalName);
        Assert.True(validation.IsValidXmlSignature(signed, new[] { Other, Signer }));
        Assert.False(validation.IsValidXmlSignature(signed, new[] { Other }));

        // Altering the NameID text after signing changes the digest of the referenced element, so
        // even the right certificate must fail.
        signed["NameID", "urn:oasis:names:tc:SAML:2.0:assertion"].InnerText = "mallory";
        Assert.False(validation.IsValidXmlSignature(signed, new[] { Signer }));
    }

    [Fact]
    public void Signature_whose_reference_is_not_the_elements_own_id_is_refused()
    {
        // A genuinely signed request whose Signature references its own ID, _lr1.
        var original = new SamlSigningService().Sign(Load(LogoutRequestXml).DocumentElement, Signer, new SigningOptions());

        // Wrapping: a forged request carries the genuine signature, and the genuine request it
        // still covers, under an ID of its own.
        var forged = Load(LogoutRequestXml.Replace("_lr1", "_forged").Replace("alice", "mallory")).DocumentElement;
        var signature = original["Signature", SignedXml.XmlDsigNamespaceUrl];
        // The copied signature goes right after the forged element's first child, its Issuer,
        // where a genuine one would sit, so only the reference check can tell the two apart.
        forged.InsertAfter(forged.OwnerDocument.ImportNode(signature, true), forged.FirstChild);
        // Removing the signature first leaves the nested copy of the genuine request as the
        // element the digest was computed over, so the signature itself still verifies against it.
        original.RemoveChild(signature);
        forged.AppendChild(forged.OwnerDocument.ImportNode(original, true));

        // The reference points at the nested _lr1, not at the forged root's own ID, so validation
        // must refuse even with the signer's certificate.
        Assert.False(validation.IsValidXmlSignature(forged, new[] { Signer }));
    }

    [Fact]
    public async Task Post_binding_signs_the_message_and_posts_it_with_the_auto_post_script()
    {
        // Both the relay state and the destination contain ampersands, to check that each is
        // HTML-encoded inside the generated form.
        var html = await new SamlBindingService(new SamlSigningService()).CreatePostBindingHtml(new PostBindingRequest
        {
            Message = Load(LogoutRequestXml),
            MessageParameter = "SAMLRequest",
            RelayState = "a&b",
            SigningCertificate = Signer,
            SignatureAlgorithm = SignedXml.XmlDsigRSASHA256Url,
            SigningOptions = new SigningOptions(),
            Destination = "https://sp.example/slo?x=1&y=2"
        });

        Assert.Contains("action=\"https://sp.example/slo?x=1&amp;y=2\"", html);
        Assert.Contains("name=\"RelayState\" value=\"a&amp;b\"", html);
        // The auto-submit script must be the last thing in the page, so the browser posts the form
        // as soon as it loads.
        Assert.EndsWith("<script>document.forms[0].submit();</script></body></html>", html);

        // The capture stops at the first quote, which is enough because the base64 alphabet
        // contains no quote character.
        var value = Regex.Match(html, "name=\"SAMLRequest\" value=\"([^\"]*)\"").Groups[1].Value;
        // The POST binding carries plain base64 of the UTF-8 XML, without the deflate step of the
        // redirect binding.
        var posted = Load(Encoding.UTF8.GetString(Convert.FromBase64String(WebUtility.HtmlDecode(value))));
        Assert.True(validation.IsValidXmlSignature(posted.DocumentElement, new[] { Signer }));
    }

    [Fact]
    public async Task Encrypted_assertion_decrypts_with_the_service_providers_private_key()
    {
        var assertionXml = "<saml2:Assertion xmlns:saml2=\"urn:oasis:names:tc:SAML:2.0:assertion\" ID=\"_a1\" Version=\"2.0\" IssueInstant=\"2025-01-01T10:00:00Z\">" +
                           "<saml2:Issuer>https://idp.example</saml2:Issuer><saml2:Subject><saml2:NameID>alice</saml2:NameID></saml2:Subject></saml2:Assertion>";
        // The assertion is encrypted to this certificate's public key; only the matching private
        // key below can unwrap the session key.
        using var publicKey = Other.GetRSAPublicKey();
        // With default SamlIdpOptions the result must load as EncryptedData that embeds its
        // EncryptedKey in KeyInfo.
        var encrypted = await new SamlEncryptionService(new SamlIdpOptions()).CreateEncryptedXml(Load(assertionXml).DocumentElement, publicKey);

        var encryptedData = new EncryptedData();
        encryptedData.LoadXml(encrypted);
        // Single fails the test unless KeyInfo holds exactly one encrypted key.
        var encryptedKey = encryptedData.KeyInfo.OfType<KeyInfoEncryptedKey>().Single().EncryptedKey;
        using var privateKey = Other.GetRSAPrivateKey();
        // Using AES here requires the content to be AES-encrypted; only the key is set, because
        // DecryptData takes the IV from the start of the cipher value.
        using var aes = Aes.Create();
        // useOAEP: true requires the session key to have been wrapped with RSA-OAEP; a key wrapped
        // with PKCS#1 v1.5 padding would not unwrap this way.
        aes.Key = EncryptedXml.DecryptKey(encryptedKey.CipherData.CipherValue, privateKey, useOAEP: true);

        var decrypted = Encoding.UTF8.GetString(new EncryptedXml().DecryptData(encryptedData, aes));
        // Exact equality shows that the plaintext was the serialised element with nothing added or
        // reformatted.
        Assert.Equal(assertionXml, decrypted);
    }

    [Fact]
    public async Task Signing_certificate_store_needs_an_x509_key()
    {
        // An X509SecurityKey carries its certificate, so the store must hand back that very
        // instance, as Assert.Same checks.
        var x509 = new SamlSigningCertificateStore(new KeyService(new X509SecurityKey(Signer)));
        Assert.Same(Signer, await x509.GetSigningCertificate());

        using var rsa = RSA.Create(2048);
        // A bare RsaSecurityKey has no certificate, so the store must throw SigningKeyException
        // instead of returning a certificate.
        var bare = new SamlSigningCertificateStore(new KeyService(new RsaSecurityKey(rsa)));
        await Assert.ThrowsAsync<SigningKeyException>(() => bare.GetSigningCertificate());
    }

    private static XmlDocument Load(string xml)
    {
        // PreserveWhitespace keeps the text exactly as given, so signatures and string comparisons
        // see the same characters the test wrote.
        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(xml);
        return document;
    }

    /// <summary>
    /// Validity runs from a day before now to a day after, so small clock differences cannot make
    /// the certificate not yet valid or expired during a run.
    /// </summary>
    private static X509Certificate2 CreateCertificate(string name)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>
    /// Provides no validation keys, and signing credentials over the given key with RSA-SHA256,
    /// which is all the certificate store tests draw on.
    /// </summary>
    private class KeyService : ISamlKeyService
    {
        private readonly SecurityKey key;

        public KeyService(SecurityKey key) => this.key = key;

        public Task<IEnumerable<SamlSecurityKey>> GetValidationKeys() => Task.FromResult(Enumerable.Empty<SamlSecurityKey>());

        public Task<SigningCredentials> GetSigningCredentials() => Task.FromResult(new SigningCredentials(key, SecurityAlgorithms.RsaSha256));
    }
}
