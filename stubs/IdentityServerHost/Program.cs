// Stand-in for the identity server that hosts the SAML plug-in: its start-up and the plainest pages
// the SAML flows need (login, logout, error, IdP-initiated sign-on).
using System;
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using IdentityServerHost;

// Builds the host from HostSetup's container, runs authentication ahead of the SAML plug-in's
// middleware and maps bare HTML pages: a home page listing IdP-initiated targets, the login form
// and its post, a logout page that runs iterative or frame-based single logout, and an error page
// read from the error store.
var builder = WebApplication.CreateBuilder(args);
HostSetup.AddHost(builder.Services, builder.Configuration);

var app = builder.Build();
// Authentication first, so the SAML endpoints see the signed-in user.
app.UseAuthentication();
app.UseIdentityServerSamlPlugin();

app.MapGet("/", async (HttpContext context, ISamlInteractionService interaction) =>
{
    var body = new StringBuilder();
    body.Append(context.User.Identity?.IsAuthenticated == true
        ? $"<p>Signed in as {HtmlEncode(context.User.FindFirst("name")?.Value)}. <a href=\"/account/logout\">Log out</a></p>"
        : "<p><a href=\"/account/login?returnUrl=%2F\">Log in</a></p>");
    body.Append("<h2>Sign in to a service provider</h2><ul>");
    foreach (var serviceProvider in await interaction.GetIdpInitiatedSsoCompatibleServiceProviders())
    {
        body.Append($"<li><a href=\"/idp-sso/{Uri.EscapeDataString(serviceProvider.EntityId)}\">{HtmlEncode(serviceProvider.EntityId)}</a></li>");
    }
    body.Append("</ul>");
    return Page("Identity server", body.ToString());
});

app.MapGet("/idp-sso/{id}", async (HttpContext context, string id, ISamlInteractionService interaction) =>
{
    if (context.User.Identity?.IsAuthenticated != true)
    {
        context.Response.Redirect("/account/login?returnUrl=" + Uri.EscapeDataString(context.Request.Path.ToUriComponent()));
        return;
    }

    // Routing leaves the escaped "/" of the entity id escaped.
    var response = await interaction.CreateIdpInitiatedSsoResponse(Uri.UnescapeDataString(id));
    await interaction.ExecuteIdpInitiatedSso(context, response);
});

app.MapGet("/account/login", (HttpContext context, SamlIdpOptions options) =>
    LoginPage(context.Request.Query[options.UserInteraction.LoginReturnUrlParameter], null));

app.MapPost("/account/login", async (HttpContext context, HostUsers users) =>
{
    var form = await context.Request.ReadFormAsync();
    string returnUrl = form["returnUrl"];
    var user = users.Find(form["username"], form["password"]);
    if (user == null)
    {
        return LoginPage(returnUrl, "Unknown user or wrong password.");
    }

    var identity = new ClaimsIdentity(HostUsers.GetClaims(user), CookieAuthenticationDefaults.AuthenticationScheme, "name", "role");
    await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
    // Only a local return URL is followed, so the form cannot send the user to another site.
    return Results.LocalRedirect(string.IsNullOrEmpty(returnUrl) ? "/" : returnUrl);
});

app.MapGet("/account/logout", async (HttpContext context, SamlIdpOptions options,
    ISamlIdentityServerLogoutMessageStore logoutMessages, ISamlInteractionService interaction) =>
{
    string logoutId = context.Request.Query[options.UserInteraction.LogoutIdParameter];
    string requestId = context.Request.Query[options.UserInteraction.RequestIdParameter];
    if (context.User.Identity?.IsAuthenticated == true)
    {
        // A logout the host starts itself: the message is stored while the session still names
        // its service providers.
        logoutId ??= (await logoutMessages.Store(null, context.User)).LogoutId;
        await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        context.Response.Cookies.Delete(HostUserSessionService.CookieName);
    }

    if (logoutId == null)
    {
        return Page("Logged out", "<p>You are logged out.</p><p><a href=\"/\">Home</a></p>");
    }

    // Set when a service provider asked for the logout: the completion URL answers it.
    var completionUrl = requestId == null ? null : await interaction.GetLogoutCompletionUrl(requestId);
    if (!options.UseIFramesForSlo)
    {
        // One service provider after another, then on to the completion URL.
        await interaction.ExecuteIterativeSlo(context, logoutId, completionUrl ?? "/");
        return Results.Empty;
    }

    var frameUrl = await interaction.GetSamlSignOutFrameUrl(logoutId, new HostLogoutRequest(await logoutMessages.Get(logoutId)));
    var body = "<p>You are logged out.</p>";
    if (frameUrl != null)
    {
        body += $"<iframe src=\"{HtmlEncode(frameUrl)}\" width=\"0\" height=\"0\" style=\"display:none\"></iframe>";
    }
    body += completionUrl != null
        ? $"<p><a href=\"{HtmlEncode(completionUrl)}\">Return to the service provider</a></p>"
        : "<p><a href=\"/\">Home</a></p>";
    return Page("Logged out", body);
});

app.MapGet("/home/error", (HttpContext context, SamlIdpOptions options, HostErrorMessageStore errors) =>
{
    var error = errors.Get(context.Request.Query[options.UserInteraction.ErrorIdParameter]);
    return error == null
        ? Page("Error", "<p>The error is no longer known.</p>")
        : Page("Error", $"<p>{HtmlEncode(error.Error)}</p><p>{HtmlEncode(error.ErrorDescription)}</p><p>Request: {HtmlEncode(error.RequestId)}</p>");
});

app.Run();

static IResult LoginPage(string returnUrl, string message) => Page("Log in",
    (message == null ? "" : $"<p>{HtmlEncode(message)}</p>") +
    "<form method=\"post\" action=\"/account/login\">" +
    $"<input type=\"hidden\" name=\"returnUrl\" value=\"{HtmlEncode(returnUrl)}\">" +
    "<p><label>User <input name=\"username\"></label></p>" +
    "<p><label>Password <input name=\"password\" type=\"password\"></label></p>" +
    "<p><button type=\"submit\">Log in</button></p></form>");

static IResult Page(string title, string body) => Results.Content(
    $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{HtmlEncode(title)}</title></head><body><h1>{HtmlEncode(title)}</h1>{body}</body></html>",
    "text/html; charset=utf-8");

static string HtmlEncode(string value) => WebUtility.HtmlEncode(value ?? "");
