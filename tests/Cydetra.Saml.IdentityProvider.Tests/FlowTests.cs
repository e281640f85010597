/*
 * Drives each SAML flow of the identity-provider plug-in through a HostFixture, which builds the
 * container the host's setup builds. Most tests send requests through the fixture and read the
 * redirect location, the auto-posted form or the XML body that comes back. Others build a scope
 * and an HttpContext by hand and call the interaction services directly. XML is checked by XPath
 * over the prefixes Namespaces maps, and signatures against the certificate the
 * signing-certificate store returns. The licence check throws, so the tests assert that refusal
 * and reach the response generator and the grant service without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Events;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Models;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation;
using IdentityServerHost;
using static Cydetra.Saml.IdentityProvider.Tests.HostFixture;

namespace Cydetra.Saml.IdentityProvider.Tests;

/// <summary>
/// One test per flow, through the plug-in as AddSamlPlugin and the host stand-in join it.
/// </summary>
public class FlowTests
{
    /// <summary>
    /// Binding and status URIs that the assertions compare attribute values against; the metadata
    /// test expects each service's endpoints in exactly this Redirect, POST, Artifact order.
    /// </summary>
    private const string RedirectBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
    private const string PostBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
    private const string ArtifactBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact";
    private const string Success = "urn:oasis:names:tc:SAML:2.0:status:Success";

    [Fact]
    public async Task Metadata_publishes_key_formats_and_endpoints_and_refuses_post()
    {
        using var f = new HostFixture();

        // The metadata endpoint is reached without a signed-in user.
        var context = await f.Send("GET", "/saml");

        Assert.Equal("application/samlmetadata+xml", context.Response.ContentType);
        var document = Xml(Body(context));
        var ns = Namespaces(document);
        Assert.Equal(Idp, document.DocumentElement.GetAttribute("entityID"));
        // The published signing key must be the base64 of the raw certificate bytes the store
        // holds, so metadata and signatures name one key.
        var certificate = await SigningCertificate(f);
        Assert.Equal(Convert.ToBase64String(certificate.RawData),
            document.SelectSingleNode("//md:IDPSSODescriptor/md:KeyDescriptor[@use='signing']//ds:X509Certificate", ns)?.InnerText);
        Assert.Contains("urn:oasis:names:tc:SAML:2.0:nameid-format:persistent",
            document.SelectNodes("//md:NameIDFormat", ns).Cast<XmlNode>().Select(x => x.InnerText));
        // Each pair is a descriptor element and its path segment, e.g. SingleLogoutService is
        // expected three times, all at {Idp}/saml/slo.
        foreach (var (service, path) in new[] { ("SingleSignOnService", "sso"), ("SingleLogoutService", "slo") })
        {
            var endpoints = document.SelectNodes($"//md:{service}", ns).Cast<XmlElement>().ToList();
            Assert.Equal(new[] { RedirectBinding, PostBinding, ArtifactBinding }, endpoints.Select(x => x.GetAttribute("Binding")));
            Assert.All(endpoints, x => Assert.Equal($"{Idp}/saml/{path}", x.GetAttribute("Location")));
        }
        // The ArtifactResolutionService has index 0. Its parent is the IDPSSODescriptor, whose
        // child names pass through Distinct before the order check, so that the three
        // SingleLogoutService and three SingleSignOnService elements each count once.
        var ars = (XmlElement)document.SelectSingleNode("//md:ArtifactResolutionService", ns);
        Assert.Equal(("0", $"{Idp}/saml/ars"), (ars.GetAttribute("index"), ars.GetAttribute("Location")));
        // The schema fixes the order of the descriptor's children.
        Assert.Equal(new[] { "KeyDescriptor", "ArtifactResolutionService", "SingleLogoutService", "NameIDFormat", "SingleSignOnService" },
            ars.ParentNode.ChildNodes.OfType<XmlElement>().Select(x => x.LocalName).Distinct());

        // The metadata endpoint answers GET only; a POST gets 405.
        Assert.Equal(405, (await f.Send("POST", "/saml")).Response.StatusCode);
    }

    [Fact]
    public async Task Redirect_authn_request_goes_to_login_and_comes_back_as_a_signed_posted_response()
    {
        using var f = new HostFixture();
        var authnRequest = Message("AuthnRequest", "sso", Sp1);

        // Sent without a user, the request is kept server-side and the browser goes to the host's
        // login page, whose returnUrl leads back to /saml/sso/login with the stored request's id.
        var login = Location(await f.Send("GET", "/saml/sso?SAMLRequest=" + Deflate(authnRequest)));

        Assert.StartsWith("/account/login?returnUrl=", login);
        var returnUrl = QueryValue(login, "returnUrl");
        Assert.StartsWith("/saml/sso/login?requestId=", returnUrl);

        // Following that return URL as Alice resumes the stored request and gives an auto-posting
        // form aimed at Sp1's ACS.
        var html = Body(await f.Send("GET", returnUrl, f.Alice));

        Assert.Contains("action=\"http://127.0.0.1:5002/saml/acs\"", html);
        var response = Xml(Unbase64(FormValue(html, "SAMLResponse")));
        var ns = Namespaces(response);
        // InResponseTo ties the response to the AuthnRequest's ID, which Id reads back from the
        // sent XML.
        Assert.Equal(Id(authnRequest), response.DocumentElement.GetAttribute("InResponseTo"));
        Assert.Equal(Success, response.SelectSingleNode("/p:Response/p:Status/p:StatusCode/@Value", ns)?.Value);
        Assert.True(await IsSignedByIdp(f, response.DocumentElement));
        // The email is looked up as the attribute named by the emailaddress claim-type URI, not by
        // the short claim name.
        Assert.Equal("alice@example.com", response.SelectSingleNode(
            "//a:Assertion/a:AttributeStatement/a:Attribute[@Name='http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress']/a:AttributeValue", ns)?.InnerText);
        Assert.NotNull(response.SelectSingleNode("//a:Assertion/a:Subject/a:NameID", ns));
        Assert.NotNull(response.SelectSingleNode("//a:Assertion/a:AuthnStatement", ns));
        // Issuing the response adds Sp1 to the session's service providers and raises one
        // token-issued event for it.
        Assert.Equal(new[] { Sp1 }, f.Session);
        Assert.Equal(Sp1, Assert.Single(f.Events.OfType<SamlTokenIssuedSuccessEvent>()).ClientId);
    }

    [Fact]
    public async Task Idp_initiated_response_is_posted_to_the_sp_and_joins_the_session()
    {
        using var f = new HostFixture();
        // A scope and a context made by hand, so that services resolved from the scope see Alice
        // as the current user.
        using var scope = f.Root.CreateScope();
        var context = f.Context(scope, "GET", "/idp-sso", f.Alice);
        var interaction = scope.ServiceProvider.GetRequiredService<ISamlInteractionService>();
        // The public method meets the licence check before it builds a response.
        Assert.Contains("licence", (await Assert.ThrowsAsync<InvalidOperationException>(() => interaction.CreateIdpInitiatedSsoResponse(Sp1))).Message);

        // What CreateIdpInitiatedSsoResponseInternal asks of the generator after that check.
        var serviceProvider = await scope.ServiceProvider.GetRequiredService<IServiceProviderStore>().FindServiceProviderByEntityId(Sp1);
        // The message carries no request ID, so the response has no InResponseTo, and the ACS is
        // picked from Sp1's list with both further arguments null.
        var request = new ValidatedSamlMessage
        {
            EntityId = Sp1,
            Client = await scope.ServiceProvider.GetRequiredService<ISamlClientStore>().FindClientById(Sp1),
            ServiceProvider = serviceProvider,
            ResponseDestination = scope.ServiceProvider.GetRequiredService<ISamlEndpointService>().GetAcsEndpoint(serviceProvider.AssertionConsumerServices, null, null),
            Message = new SamlRequest { Issuer = new EntityId(Sp1) },
            Subject = f.Alice
        };
        var response = await scope.ServiceProvider.GetRequiredService<ISamlSingleSignOnResponseGenerator>().CreatePostBindingResponse(request, Idp);
        // DestinationEntityId is set by hand before ExecuteIdpInitiatedSso writes the posted form
        // into the context.
        response.DestinationEntityId = Sp1;
        await interaction.ExecuteIdpInitiatedSso(context, response);
        f.Keep(context);

        var html = Body(context);
        Assert.Contains("action=\"http://127.0.0.1:5002/saml/acs\"", html);
        var xml = Xml(Unbase64(FormValue(html, "SAMLResponse")));
        // GetAttribute gives an empty string for a missing attribute, so this checks that the
        // unsolicited response names no request.
        Assert.Equal("", xml.DocumentElement.GetAttribute("InResponseTo"));
        Assert.True(await IsSignedByIdp(f, xml.DocumentElement));
        // An IdP-initiated response joins the session just as a requested one does.
        Assert.Equal(new[] { Sp1 }, f.Session);
    }

    [Fact]
    public async Task Logout_request_goes_to_the_logout_page_and_completion_answers_the_sp()
    {
        using var f = new HostFixture();
        // The session already names both providers, so the stored message must list both though
        // only Sp1 asked to log out.
        f.Session = new[] { Sp1, Sp2 };
        var logoutRequest = Message("LogoutRequest", "slo", Sp1, "<saml:NameID>1</saml:NameID>");

        // As Alice, the logout request is stored and the browser is sent to the host's logout page
        // with a logoutId and a requestId.
        var logout = Location(await f.Send("GET", "/saml/slo?SAMLRequest=" + Deflate(logoutRequest), f.Alice));

        Assert.StartsWith("/account/logout?logoutId=", logout);
        // Read back from a new scope, the message keeps the requester, the subject from the NameID
        // and every session provider.
        var message = await f.Root.CreateScope().ServiceProvider.GetRequiredService<ISamlIdentityServerLogoutMessageStore>().Get(QueryValue(logout, "logoutId"));
        Assert.Equal((Sp1, "1"), (message.RequestingServiceProviderId, message.SubjectId));
        Assert.Equal(new[] { Sp1, Sp2 }, message.ServiceProviderIds);

        // The completion endpoint needs only the requestId and no user; it answers Sp1 by redirect
        // to its SLO location.
        var answer = Location(await f.Send("GET", "/saml/slo/complete?requestId=" + QueryValue(logout, "requestId")));

        Assert.StartsWith("http://127.0.0.1:5002/saml/slo?SAMLResponse=", answer);
        // Inflate undoes the redirect binding's deflate and base64 encoding before the XML is
        // parsed.
        var response = Xml(Inflate(QueryValue(answer, "SAMLResponse")));
        Assert.Equal("LogoutResponse", response.DocumentElement.LocalName);
        Assert.Equal(Id(logoutRequest), response.DocumentElement.GetAttribute("InResponseTo"));
        Assert.Equal(Success, response.SelectSingleNode("//p:StatusCode/@Value", Namespaces(response))?.Value);
    }

    [Fact]
    public async Task Sign_out_frame_page_holds_a_frame_per_sp_under_its_csp()
    {
        using var f = new HostFixture();
        f.Session = new[] { Sp1, Sp2 };
        using var scope = f.Root.CreateScope();
        // Made before Store so that the session service in this scope reads the same request, as
        // on the host's logout page before it signs out.
        f.Context(scope, "GET", "/account/logout", f.Alice);
        var store = scope.ServiceProvider.GetRequiredService<ISamlIdentityServerLogoutMessageStore>();
        var logoutId = (await store.Store(null, f.Alice)).LogoutId;

        var frameUrl = await scope.ServiceProvider.GetRequiredService<ISamlInteractionService>()
            .GetSamlSignOutFrameUrl(logoutId, new HostLogoutRequest(await store.Get(logoutId)));

        // The frame URL is a plug-in path keyed by the logoutId, so the frame page is built later
        // from the stored message.
        Assert.Equal("/saml/slo/callback?logoutId=" + logoutId, frameUrl);
        var context = await f.Send("GET", frameUrl);
        var html = Body(context);
        // Sp1 gets a frame that loads a redirect-binding request URL; Sp2 gets a srcdoc frame
        // whose HTML-encoded content is a POST form to its SLO endpoint.
        Assert.Contains("<iframe src=\"http://127.0.0.1:5002/saml/slo?SAMLRequest=", html);
        Assert.Contains("<iframe srcdoc=\"&lt;form method=&quot;post&quot; action=&quot;http://127.0.0.1:5003/saml/slo&quot;", html);
        // The policy allows nothing by default, scripts only with the page's nonce, and frames
        // only from the two providers' origins.
        var policy = context.Response.Headers.ContentSecurityPolicy.ToString();
        Assert.StartsWith("default-src 'none'; style-src", policy);
        Assert.EndsWith("frame-src http://127.0.0.1:5002 http://127.0.0.1:5003", policy);
        Assert.Contains("script-src 'nonce-", policy);
    }

    [Fact]
    public async Task Iterative_logout_asks_each_sp_in_turn_then_completes()
    {
        // Turns off the same UseIFramesForSlo switch that sends the host's logout page to
        // ExecuteIterativeSlo.
        using var f = new HostFixture("Saml:UseIFramesForSlo=false");
        f.Session = new[] { Sp1, Sp2 };
        using var scope = f.Root.CreateScope();
        var context = f.Context(scope, "GET", "/account/logout", f.Alice);
        var logoutId = (await scope.ServiceProvider.GetRequiredService<ISamlIdentityServerLogoutMessageStore>().Store(null, f.Alice)).LogoutId;

        // /done is where the flow ends once every provider has answered.
        await scope.ServiceProvider.GetRequiredService<ISamlInteractionService>().ExecuteIterativeSlo(context, logoutId, "/done");

        // The first step redirects to Sp1 with a LogoutRequest for subject 1 and a RelayState that
        // every later step must echo.
        var first = Location(context);
        Assert.StartsWith("http://127.0.0.1:5002/saml/slo?SAMLRequest=", first);
        var request = Xml(Inflate(QueryValue(first, "SAMLRequest")));
        Assert.Equal(("LogoutRequest", "1"), (request.DocumentElement.LocalName, request.SelectSingleNode("//a:NameID", Namespaces(request))?.InnerText));
        var relayState = QueryValue(first, "RelayState");

        // Sp1's answer, with InResponseTo set to its request's ID, moves the flow on to Sp2, whose
        // request goes out as a posted form with the same RelayState.
        var next = Body(await f.Send("GET", $"/saml/slo?SAMLResponse={Deflate(LogoutResponse(Sp1, Id(request.OuterXml)))}&RelayState={Uri.EscapeDataString(relayState)}"));

        Assert.Contains("action=\"http://127.0.0.1:5003/saml/slo\"", next);
        var second = Unbase64(FormValue(next, "SAMLRequest"));
        Assert.Equal("LogoutRequest", Xml(second).DocumentElement.LocalName);
        Assert.Equal(relayState, FormValue(next, "RelayState"));

        // Sp2 answers by the POST binding; with no provider left, the flow redirects to the
        // completion URL.
        var done = await f.Send("POST", "/saml/slo", form: new() { ["SAMLResponse"] = Base64(LogoutResponse(Sp2, Id(second))), ["RelayState"] = relayState });

        Assert.Equal("/done", Location(done));
    }

    [Fact]
    public async Task Artifact_resolve_answers_the_stored_response_once_and_a_bad_request_with_a_fault()
    {
        using var f = new HostFixture();
        var authnRequest = Message("AuthnRequest", "sso", Sp2, attributes: "AssertionConsumerServiceIndex=\"1\"");
        var html = Body(await f.Send("GET", "/saml/sso?SAMLRequest=" + Deflate(authnRequest), f.Alice));
        Assert.Contains("action=\"http://127.0.0.1:5003/saml/acs\"", html);
        // The ArtifactResolve is wrapped in a SOAP 1.1 envelope, as the resolution service reads
        // it from the body.
        var resolve = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                      Message("ArtifactResolve", "ars", Sp2, $"<samlp:Artifact>{FormValue(html, "SAMLart")}</samlp:Artifact>") +
                      "</s:Body></s:Envelope>";

        // Resolving gives 200 and an ArtifactResponse signed by the IdP that wraps the held
        // Response with its assertion.
        var context = await f.Send("POST", "/saml/ars", soap: resolve);

        Assert.Equal(200, context.Response.StatusCode);
        var soap = Xml(Body(context));
        var ns = Namespaces(soap);
        var artifactResponse = (XmlElement)soap.SelectSingleNode("/s:Envelope/s:Body/p:ArtifactResponse", ns);
        Assert.Equal(Success, artifactResponse.SelectSingleNode("p:Status/p:StatusCode/@Value", ns)?.Value);
        Assert.True(await IsSignedByIdp(f, artifactResponse));
        Assert.Equal(Id(authnRequest), artifactResponse.SelectSingleNode("p:Response/@InResponseTo", ns)?.Value);
        Assert.NotNull(artifactResponse.SelectSingleNode("p:Response/a:Assertion", ns));

        // Resolved once only: the second time answers without the message.
        var again = Xml(Body(await f.Send("POST", "/saml/ars", soap: resolve)));
        Assert.Equal("urn:oasis:names:tc:SAML:2.0:status:Requester", again.SelectSingleNode("//p:StatusCode/@Value", Namespaces(again))?.Value);
        Assert.Null(again.SelectSingleNode("//p:Response", Namespaces(again)));

        // A body that is not a SOAP envelope gets 400 and a soap:Client fault rather than a SAML
        // status.
        var bad = await f.Send("POST", "/saml/ars", soap: "<notSoap/>");
        Assert.Equal(400, bad.Response.StatusCode);
        var fault = Xml(Body(bad));
        Assert.Equal("soap:Client", fault.SelectSingleNode("/s:Envelope/s:Body/s:Fault/faultcode", Namespaces(fault))?.InnerText);

        // An artifact's source ID leads back to the service provider whose entity ID gives it.
        var artifacts = f.Root.GetRequiredService<ISamlArtifactService>();
        // The resolver joins the grant-independent artifact service with a scoped provider store,
        // so the source ID alone finds Sp2.
        var resolver = new SamlArtifactServiceProviderResolver(f.Root.CreateScope().ServiceProvider.GetRequiredService<IServiceProviderStore>(), artifacts);
        Assert.Equal(Sp2, (await resolver.FindServiceProvider(artifacts.CreateSourceId(Sp2)))?.EntityId);
    }

    [Fact]
    public async Task Interaction_look_ups_read_the_stored_requests()
    {
        using var f = new HostFixture();
        // The login request is sent without a user and the logout request as Alice, so each is
        // stored and answered with a redirect holding its key.
        var login = Location(await f.Send("GET", "/saml/sso?SAMLRequest=" + Deflate(Message("AuthnRequest", "sso", Sp1))));
        var logout = Location(await f.Send("GET", "/saml/slo?SAMLRequest=" + Deflate(Message("LogoutRequest", "slo", Sp2, "<saml:NameID>1</saml:NameID>")), f.Alice));
        using var scope = f.Root.CreateScope();
        // A context with no user, so the look-ups rely on the stored requests alone.
        f.Context(scope, "GET", "/account/login");
        var interaction = scope.ServiceProvider.GetRequiredService<ISamlInteractionService>();

        // GetRequestContext takes the whole return URL, GetLogoutContext only the requestId.
        var signOn = await interaction.GetRequestContext(QueryValue(login, "returnUrl"));
        var signOut = await interaction.GetLogoutContext(QueryValue(logout, "requestId"));

        Assert.Equal((Sp1, PostBinding), (signOn.ServiceProvider.EntityId, signOn.ResponseDestination.Binding));
        Assert.Equal((Sp2, "http://127.0.0.1:5003/saml/slo"), (signOut.ServiceProvider.EntityId, signOut.ResponseDestination.Location));
        // The completion URL is built from any id: "abc" was never stored in this test.
        Assert.Equal("/saml/slo/complete?requestId=abc", await interaction.GetLogoutCompletionUrl("abc"));
        // Of the two configured providers, only Sp1 is listed as fit for IdP-initiated sign-on.
        Assert.Equal(new[] { Sp1 }, (await interaction.GetIdpInitiatedSsoCompatibleServiceProviders()).Select(x => x.EntityId));
    }

    [Fact]
    public async Task Start_validates_the_stores_and_the_middleware_passes_on_or_meets_the_licence_check()
    {
        // Without a service-provider store, adding the middleware throws and the status stays
        // unverified.
        using var missing = new HostFixture(change: services => services.RemoveAll<IServiceProviderStore>());
        Assert.Throws<InvalidOperationException>(() => new ApplicationBuilder(missing.Root).UseIdentityServerSamlPlugin());
        Assert.False(missing.Root.GetRequiredService<SamlConfigVerificationStatus>().IsSamlConfigurationVerified);

        using var f = new HostFixture();
        // Adding the middleware runs the check and marks the configuration verified.
        var app = new ApplicationBuilder(f.Root).UseIdentityServerSamlPlugin();
        Assert.True(f.Root.GetRequiredService<SamlConfigVerificationStatus>().IsSamlConfigurationVerified);
        var passedOn = new List<string>();
        // A terminal middleware records every path the plug-in passes on.
        app.Run(context => { passedOn.Add(context.Request.Path); return Task.CompletedTask; });
        var pipeline = app.Build();
        using var scope = f.Root.CreateScope();

        // /account/login is not a plug-in path, so it reaches the terminal middleware; /saml is
        // taken by the plug-in, where the licence check throws.
        await pipeline(f.Context(scope, "GET", "/account/login"));
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => pipeline(f.Context(scope, "GET", "/saml")));

        Assert.Equal(new[] { "/account/login" }, passedOn);
        Assert.Contains("licence", refusal.Message);
        // The same exception object is raised as one unhandled-exception event before it reaches
        // the caller.
        Assert.Same(refusal, Assert.Single(f.Events.OfType<SamlUnhandledExceptionEvent>()).Exception);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Each_grant_kind_round_trips_through_the_store(bool json)
    {
        // With json true, JsonGrantStore replaces the registered store so every grant passes
        // through SamlBasePersistedGrantStore's serializer; otherwise the default store is used.
        using var f = new HostFixture(change: json ? services => services.AddSingleton<ISamlPersistedGrantStore, JsonGrantStore>() : null);
        using var scope = f.Root.CreateScope();
        var grants = scope.ServiceProvider.GetRequiredService<ISamlPersistedGrantService>();
        var destination = new Service { Binding = PostBinding, Location = "http://127.0.0.1:5002/saml/acs" };

        var key = await grants.StoreRequest(new ValidatedSamlMessage
        {
            Message = new SamlRequest { Id = new Saml2Id("_r1") },
            ServiceProvider = new Cydetra.Saml.Models.ServiceProvider { EntityId = Sp1 },
            RelayState = "state",
            ResponseDestination = destination,
            RequestedSubject = new Saml2Subject(new Saml2NameIdentifier("1"))
        });
        await grants.StoreArtifact("art", new SamlArtifactData { EntityId = Sp2, Message = "<m/>", MessageType = "Response", Expiration = new DateTime(2030, 1, 1) });
        // A second SLO write under "relay" replaces the first, so the empty provider list is what
        // reads back.
        await grants.StoreSloData("relay", new SamlIterativeSloData { SubjectId = "1", ServiceProviderIds = new List<string> { Sp1 }, CompletionUrl = "/done" });
        await grants.StoreSloData("relay", new SamlIterativeSloData { SubjectId = "1", ServiceProviderIds = new List<string>(), CompletionUrl = "/done" });

        var request = await grants.GetRequest(key);
        Assert.Equal(("_r1", Sp1, "state", "1"), (request.Message.Id.Value, request.ServiceProvider.EntityId, request.RelayState, request.RequestedSubject.NameId.Value));
        Assert.Equal((PostBinding, destination.Location), (request.ResponseDestination.Binding, request.ResponseDestination.Location));
        var artifact = await grants.GetArtifact("art");
        Assert.Equal((Sp2, "<m/>", "Response", new DateTime(2030, 1, 1)), (artifact.EntityId, artifact.Message, artifact.MessageType, artifact.Expiration));
        var slo = await grants.GetSloData("relay");
        Assert.Equal(("1", "/done"), (slo.SubjectId, slo.CompletionUrl));
        Assert.Empty(slo.ServiceProviderIds);
        await grants.RemoveArtifact("art");
        Assert.Null(await grants.GetArtifact("art"));
        Assert.Null(await grants.GetRequest("relay")); // another kind under the key reads as not found
        // A format a host's store keeps as an empty string is dropped with the name ID kept.
        await scope.ServiceProvider.GetRequiredService<ISamlPersistedGrantStore>().Store(new SamlRequestPersistedGrant
            { Key = "empty", RequestId = "_r2", Expiration = new DateTime(2030, 1, 1), RequestedSubject = new() { NameId = "1", NameIdFormat = "" } });
        // An empty format string reads back as null while the name ID value stays.
        Assert.Null((await grants.GetRequest("empty")).RequestedSubject.NameId.Format);
        if (json)
        {
            // Each write's JSON carries a $type naming its grant kind; Distinct and Order reduce
            // the writes to the three kinds in alphabetical order.
            var written = ((JsonGrantStore)scope.ServiceProvider.GetRequiredService<ISamlPersistedGrantStore>()).Written;
            Assert.Equal(new[] { "SamlArtifactPersistedGrant", "SamlRequestPersistedGrant", "SamlSloPersistedGrant" },
                written.Select(x => JsonDocument.Parse(x).RootElement.GetProperty("$type").GetString()).Distinct().Order());
        }
    }

    private static async Task<System.Security.Cryptography.X509Certificates.X509Certificate2> SigningCertificate(HostFixture f)
        => await f.Root.CreateScope().ServiceProvider.GetRequiredService<ISamlSigningCertificateStore>().GetSigningCertificate();

    /// <summary>
    /// True only when the element's signature checks against the IdP's current signing certificate.
    /// </summary>
    private static async Task<bool> IsSignedByIdp(HostFixture f, XmlElement element)
        => f.Root.GetRequiredService<ISamlSignatureValidationService>().IsValidXmlSignature(element, new[] { await SigningCertificate(f) });

    /// <summary>A host's own store: each grant kept as the JSON of SamlBasePersistedGrantStore.</summary>
    private sealed class JsonGrantStore : SamlBasePersistedGrantStore
    {
        /// <summary>
        /// Keyed by grant key; a Store under a key already held overwrites it.
        /// </summary>
        private readonly Dictionary<string, string> grants = new();

        /// <summary>
        /// Every serialized write in order, overwritten ones included, for the $type check.
        /// </summary>
        public List<string> Written { get; } = new();

        /// <summary>
        /// An unknown or removed key gives null, which the grant service reads as not found.
        /// </summary>
        public override Task<SamlPersistedGrant> Get(string key)
            => Task.FromResult(this.grants.TryGetValue(key, out var value) ? this.Deserialize(value) : null);

        public override Task Store(SamlPersistedGrant grant)
        {
            // The assignment's value is the JSON itself, kept under the key and logged in one
            // step.
            this.Written.Add(this.grants[grant.Key] = this.Serialize(grant));
            return Task.CompletedTask;
        }

        public override Task Remove(string key)
        {
            // Removing a key not held does nothing.
            this.grants.Remove(key);
            return Task.CompletedTask;
        }
    }
}
