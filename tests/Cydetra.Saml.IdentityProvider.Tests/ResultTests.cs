/*
 * Tests how the result types write HTTP responses. A POST message writes its form under a CSP that
 * allows only the auto-post script by hash, and a redirect message appends its query.
 * SamlHttpResult hands an error to the error store and redirects to the URL the store returns. A
 * back-channel error becomes a SOAP fault. The end-session page frames each logout request under a
 * policy with a nonce, a style hash and frame-src. Each test builds its own DefaultHttpContext
 * with a memory body and reads the response back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Cydetra.Saml.Endpoints.Results;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;

namespace Cydetra.Saml.IdentityProvider.Tests;

public class ResultTests
{
    private const string RedirectBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
    private const string PostBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";

    /// <summary>
    /// With Level1 the policy gains 'unsafe-inline' before the hash. The parameter carries its own
    /// trailing space, so an empty value leaves single spacing.
    /// </summary>
    [Theory]
    [InlineData(null, true, "")] // no options: level 2 with the deprecated header
    [InlineData(SamlCspLevel.Level2, false, "")]
    [InlineData(SamlCspLevel.Level1, true, "'unsafe-inline' ")]
    public async Task Post_message_writes_the_form_and_allows_only_the_auto_post_script(SamlCspLevel? level, bool deprecatedHeader, string unsafeInline)
    {
        var context = CreateContext();
        // The page holds a single script; its exact text between the tags is what the expected
        // policy hashes.
        var html = "<html><body><form method=\"post\" action=\"https://sp.example/acs\"></form><script>document.forms[0].submit();</script></body></html>";
        var message = new GeneratedPostMessage
        {
            FormPostHtml = html,
            CspOptions = level == null ? null : new SamlCspOptions { Level = level.Value, AddDeprecatedHeader = deprecatedHeader }
        };

        await message.SetResponse(context, "https://sp.example/acs");

        var hash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("document.forms[0].submit();")));
        var policy = $"default-src 'none'; script-src {unsafeInline}'sha256-{hash}'";
        Assert.Equal(policy, context.Response.Headers["Content-Security-Policy"].ToString());
        // A header that was never set reads as an empty string.
        Assert.Equal(deprecatedHeader ? policy : string.Empty, context.Response.Headers["X-Content-Security-Policy"].ToString());
        Assert.Equal("text/html; charset=utf-8", context.Response.ContentType);
        Assert.Contains("no-store", context.Response.Headers.CacheControl.ToString());
        // The body is the FormPostHtml exactly as given.
        Assert.Equal(html, ReadBody(context));
    }

    // A destination without a query is a flow's path (the SLO completion redirect).
    [Fact]
    public async Task Redirect_message_appends_its_query_to_a_destination_that_has_one()
    {
        var context = CreateContext();

        // The destination already has "?tenant=1", so the message query is joined with "&".
        await new GeneratedRedirectMessage { QueryString = "SAMLRequest=abc&RelayState=r" }.SetResponse(context, "https://sp.example/slo?tenant=1");

        Assert.Equal(302, context.Response.StatusCode);
        Assert.Equal("https://sp.example/slo?tenant=1&SAMLRequest=abc&RelayState=r", context.Response.Headers.Location.ToString());
    }

    [Fact]
    public async Task Http_result_hands_an_error_to_the_error_store_and_redirects_to_its_url()
    {
        var store = new RecordingErrorMessageStore();
        // The result resolves the store from RequestServices, so the recording store must be
        // registered before the context is built.
        var context = CreateContext(services => services.AddSingleton<ISamlErrorMessageStore>(store));
        var message = new GeneratedPostMessage { Error = "Request validation failed", ErrorDescription = "Missing request ID" };

        await new SamlHttpResult(message, "https://sp.example/slo").Execute(context);

        Assert.Equal("Request validation failed", store.Stored.Error);
        Assert.Equal("Missing request ID", store.Stored.ErrorDescription);
        Assert.Equal(302, context.Response.StatusCode);
        // The Location is the URL the store returned, not the destination given to the result.
        Assert.Equal("/home/error?errorId=1", context.Response.Headers.Location.ToString());
    }

    // The 400 fault (soap:Client) is a flow's path.
    [Fact]
    public async Task Back_channel_server_error_without_envelope_answers_a_soap_server_fault()
    {
        var context = CreateContext();

        // The "<" in the error checks escaping. Loading the body as XML succeeds only if it was
        // escaped, and InnerText then gives back the original text.
        await new SamlBackChannelResult(HttpStatusCode.InternalServerError, new GeneratedSoapMessage { Error = "invalid <request>" }).Execute(context);

        Assert.Equal(500, context.Response.StatusCode);
        Assert.StartsWith("text/xml", context.Response.ContentType);
        var document = new XmlDocument();
        document.LoadXml(ReadBody(context));
        var namespaces = new XmlNamespaceManager(document.NameTable);
        namespaces.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
        Assert.Equal("soap:Server", document.SelectSingleNode("/soap:Envelope/soap:Body/soap:Fault/faultcode", namespaces)?.InnerText);
        Assert.Equal("invalid <request>", document.SelectSingleNode("/soap:Envelope/soap:Body/soap:Fault/faultstring", namespaces)?.InnerText);
    }

    [Fact]
    public async Task End_session_callback_page_frames_each_request_under_a_matching_policy()
    {
        var context = CreateContext(services => services.AddSingleton(new SamlCspOptions { AddDeprecatedHeader = false }));
        // Three requests cover two origins, a.example appearing twice and b.example with a port.
        var requests = new List<SingleSignOutRequest>
        {
            new(RedirectBinding, "https://a.example/slo?SAMLRequest=1&RelayState=2", "https://a.example"),
            new(PostBinding, "<form method=\"post\" action=\"https://a.example/slo\"></form>", "https://a.example"),
            new(PostBinding, "<form method=\"post\" action=\"https://b.example:8443/slo\"></form>", "https://b.example:8443"),
        };

        await new SamlEndSessionCallbackResult(requests).Execute(context);

        var page = ReadBody(context);
        var policy = context.Response.Headers["Content-Security-Policy"].ToString();
        // The Redirect request is framed by its URL, with "&" HTML-encoded in the src attribute.
        Assert.Contains("<iframe src=\"https://a.example/slo?SAMLRequest=1&amp;RelayState=2\">", page);
        // Each origin is listed once in frame-src, in order of first appearance, even though
        // a.example appears twice.
        Assert.EndsWith("; frame-src https://a.example https://b.example:8443", policy);

        // The nonce of the policy is the one on each framed auto-post script.
        var nonce = Regex.Match(policy, "'nonce-([^']+)'").Groups[1].Value;
        // The framed form pages appear HTML-encoded in the page, so the expected script is encoded
        // before matching. The count 2 matches the two POST requests.
        var script = WebUtility.HtmlEncode($"<script nonce=\"{nonce}\">document.forms[0].submit();</script>");
        Assert.Equal(2, Regex.Matches(page, Regex.Escape(script)).Count);

        // The style that hides the frames is the one the policy hashes.
        var style = Regex.Match(page, "<style>(.*?)</style>").Groups[1].Value;
        // The hash is SHA-256 over the UTF-8 style text, base64 encoded, in the same form as the
        // script hash.
        Assert.Contains($"'sha256-{Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(style)))}'", policy);
    }

    /// <summary>
    /// Only the site-relative path is local. An absolute URL, a protocol-relative "//", a "/\"
    /// start and a tab after the first slash all point elsewhere.
    /// </summary>
    [Theory]
    [InlineData("/saml/sso/login?requestId=1", true)]
    [InlineData("https://evil.example/saml/sso/login", false)]
    [InlineData("//evil.example/saml/sso/login", false)]
    [InlineData("/\\evil.example/saml/sso/login", false)]
    [InlineData("/\t/evil.example", false)]
    public void Only_a_url_on_this_site_is_local(string url, bool isLocal)
    {
        Assert.Equal(isLocal, url.IsLocalUrl());
    }

    /// <summary>
    /// Each test builds a fresh provider, after the optional registrations have been added.
    /// </summary>
    private static DefaultHttpContext CreateContext(Action<IServiceCollection> configure = null)
    {
        var services = new ServiceCollection();
        configure?.Invoke(services);
        var context = new DefaultHttpContext { RequestServices = services.BuildServiceProvider() };
        context.Response.Body = new MemoryStream();
        return context;
    }

    private static string ReadBody(HttpContext context)
    {
        // Writing left the position at the end of the stream, so it is rewound before the body is
        // read.
        context.Response.Body.Position = 0;
        return new StreamReader(context.Response.Body).ReadToEnd();
    }

    /// <summary>
    /// Keeps the last error message it receives and always returns the same error URL.
    /// </summary>
    private class RecordingErrorMessageStore : ISamlErrorMessageStore
    {
        public SamlErrorMessage Stored { get; private set; }

        public Task<string> Store(SamlErrorMessage errorMessage)
        {
            Stored = errorMessage;
            return Task.FromResult("/home/error?errorId=1");
        }
    }
}
