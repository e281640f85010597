using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Cydetra.Saml.Events;
using Cydetra.Saml.Hosting;
using Cydetra.Saml.Services;
using IdentityServerHost;

namespace Cydetra.Saml.IdentityProvider.Tests;

/// <summary>
/// The host stand-in's container (HostSetup.AddHost with its appsettings.json, events recorded)
/// and a browser that sends requests straight to the endpoint handler the router picks, that is
/// behind the licence check, keeping the host's session cookie between requests.
/// </summary>
internal sealed class HostFixture : IDisposable
{
    public const string Idp = "http://127.0.0.1:5000";
    // From appsettings.json: Sp1 answers by POST, logs out by Redirect and allows IdP-initiated SSO;
    // Sp2 has an artifact ACS at index 1, logs out by POST and resolves artifacts.
    public const string Sp1 = "http://127.0.0.1:5002/saml";
    public const string Sp2 = "http://127.0.0.1:5003/saml";

    private string sessionCookie;

    public HostFixture(string setting = null, Action<IServiceCollection> change = null)
    {
        var builder = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "host.appsettings.json"));
        if (setting != null)
        {
            var pair = setting.Split('=', 2);
            builder.AddInMemoryCollection(new Dictionary<string, string> { [pair[0]] = pair[1] });
        }

        var services = new ServiceCollection().AddLogging();
        HostSetup.AddHost(services, builder.Build());
        services.AddSingleton<ISamlEventService>(new EventRecorder(this.Events));
        change?.Invoke(services);
        this.Root = services.BuildServiceProvider();
    }

    public IServiceProvider Root { get; }

    public List<SamlEvent> Events { get; } = new();

    /// <summary>The configured user, with the claims the host's cookie sign-in gives.</summary>
    public ClaimsPrincipal Alice => new(new ClaimsIdentity(
        HostUsers.GetClaims(this.Root.GetRequiredService<HostUsers>().Find("alice", "alice")), "Cookies", "name", "role"));

    /// <summary>The service providers of the session, as the host's session cookie keeps them.</summary>
    public string[] Session
    {
        get => this.sessionCookie == null ? Array.Empty<string>() : Uri.UnescapeDataString(this.sessionCookie.Split('=', 2)[1]).Split(' ');
        set => this.sessionCookie = HostUserSessionService.CookieName + "=" + Uri.EscapeDataString(string.Join(" ", value));
    }

    /// <summary>A request as the host's pipeline hands it on, with the accessor set.</summary>
    public HttpContext Context(IServiceScope scope, string method, string url, ClaimsPrincipal user = null)
    {
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        var query = url.IndexOf('?');
        context.Request.Method = method;
        context.Request.Scheme = "http";
        context.Request.Host = new HostString("127.0.0.1:5000");
        context.Request.Path = query < 0 ? url : url[..query];
        context.Request.QueryString = new QueryString(query < 0 ? null : url[query..]);
        context.Response.Body = new MemoryStream();
        context.User = user ?? new ClaimsPrincipal(new ClaimsIdentity());
        if (this.sessionCookie != null) context.Request.Headers.Cookie = this.sessionCookie;
        scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
        return context;
    }

    /// <summary>Runs the handler the router finds for the path and its result, as the request handler does after the licence check.</summary>
    public async Task<HttpContext> Send(string method, string url, ClaimsPrincipal user = null, Dictionary<string, string> form = null, string soap = null)
    {
        using var scope = this.Root.CreateScope();
        var context = this.Context(scope, method, url, user);
        if (form != null) context.Request.Form = new FormCollection(form.ToDictionary(x => x.Key, x => new StringValues(x.Value)));
        if (soap != null)
        {
            context.Request.ContentType = "text/xml; charset=utf-8";
            context.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(soap));
        }

        var handler = scope.ServiceProvider.GetRequiredService<ISamlEndpointRouter>().Find(context);
        var result = await handler.Process(context);
        await result.Execute(context);
        this.Keep(context);
        return context;
    }

    /// <summary>Takes the session cookie the response sets, as a browser would.</summary>
    public void Keep(HttpContext context)
    {
        var cookie = context.Response.Headers.SetCookie.FirstOrDefault(x => x.StartsWith(HostUserSessionService.CookieName + "="));
        if (cookie != null) this.sessionCookie = cookie.Split(';')[0];
    }

    /// <summary>A protocol message from a service provider, issued now to the given IdP endpoint.</summary>
    public static string Message(string root, string endpoint, string issuer, string inner = "", string attributes = "")
        => $"<samlp:{root} xmlns:samlp=\"urn:oasis:names:tc:SAML:2.0:protocol\" xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\" " +
           $"ID=\"_{Guid.NewGuid():N}\" Version=\"2.0\" IssueInstant=\"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}\" Destination=\"{Idp}/saml/{endpoint}\" {attributes}>" +
           $"<saml:Issuer>{issuer}</saml:Issuer>{inner}</samlp:{root}>";

    public static string LogoutResponse(string issuer, string inResponseTo)
        => Message("LogoutResponse", "slo", issuer, "<samlp:Status><samlp:StatusCode Value=\"urn:oasis:names:tc:SAML:2.0:status:Success\"/></samlp:Status>", $"InResponseTo=\"{inResponseTo}\"");

    public static string Id(string xml) => Xml(xml).DocumentElement.GetAttribute("ID");

    /// <summary>HTTP-Redirect encoding: DEFLATE, base64, URL-escaped.</summary>
    public static string Deflate(string xml)
    {
        var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal)) deflate.Write(Encoding.UTF8.GetBytes(xml));
        return Uri.EscapeDataString(Convert.ToBase64String(output.ToArray()));
    }

    public static string Inflate(string base64)
    {
        using var reader = new StreamReader(new DeflateStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress));
        return reader.ReadToEnd();
    }

    public static string Base64(string xml) => Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));

    public static string Unbase64(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));

    public static string Location(HttpContext context) => context.Response.Headers.Location.ToString();

    public static string QueryValue(string url, string name) => QueryHelpers.ParseQuery(url[url.IndexOf('?')..])[name].ToString();

    public static string Body(HttpContext context) => Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray());

    /// <summary>A hidden field of an auto-posting form.</summary>
    public static string FormValue(string html, string name)
        => WebUtility.HtmlDecode(Regex.Match(html, $"name=\"{name}\" value=\"([^\"]*)\"").Groups[1].Value);

    public static XmlDocument Xml(string xml)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(xml);
        return document;
    }

    public static XmlNamespaceManager Namespaces(XmlDocument document)
    {
        var namespaces = new XmlNamespaceManager(document.NameTable);
        namespaces.AddNamespace("p", "urn:oasis:names:tc:SAML:2.0:protocol");
        namespaces.AddNamespace("a", "urn:oasis:names:tc:SAML:2.0:assertion");
        namespaces.AddNamespace("md", "urn:oasis:names:tc:SAML:2.0:metadata");
        namespaces.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
        namespaces.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
        return namespaces;
    }

    public void Dispose() => (this.Root as IDisposable)?.Dispose();

    /// <summary>Records the events the plug-in raises.</summary>
    private sealed class EventRecorder(List<SamlEvent> events) : ISamlEventService
    {
        public Task RaiseAsync(SamlEvent evt)
        {
            lock (events) events.Add(evt);
            return Task.CompletedTask;
        }
    }
}
