using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.Endpoints.Results;

/// <summary>
/// The page behind the sign-out frame: one hidden iframe per other service provider, each sending
/// that provider its logout request, by redirect (the frame loads the URL) or by POST (the frame's
/// document is the form and posts itself).
/// </summary>
internal class SamlEndSessionCallbackResult : ISamlEndpointResult
{
    // Hidden by a style element rather than style attributes, since a CSP hash covers only
    // elements.
    private const string IframeStyle = "iframe{display:none;}";

    private readonly IList<SingleSignOutRequest> requests;

    public SamlEndSessionCallbackResult(IList<SingleSignOutRequest> requests)
    {
        this.requests = requests ?? throw new ArgumentNullException(nameof(requests));
    }

    public async Task Execute(HttpContext context)
    {
        var cspOptions = context.RequestServices.GetRequiredService<SamlCspOptions>();

        // A new nonce for every page, so a script injected into one page cannot be reused.
        var nonce = Base64UrlTextEncoder.Encode(SamlCryptoRandom.CreateRandomBytes(16));

        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Signing out</title>");
        html.Append("<style>").Append(IframeStyle).Append("</style></head><body>");

        foreach (var request in requests)
        {
            if (request.BindingType == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect")
            {
                html.Append("<iframe src=\"").Append(WebUtility.HtmlEncode(request.Request)).Append("\"></iframe>");
            }
            else if (request.BindingType == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST")
            {
                // A srcdoc document runs under this page's policy, so its auto-post script carries
                // this page's nonce.
                var document = request.Request + $"<script nonce=\"{nonce}\">{GeneratedPostMessage.AutoPostScript}</script>";
                html.Append("<iframe srcdoc=\"").Append(WebUtility.HtmlEncode(document)).Append("\"></iframe>");
            }
        }

        html.Append("</body></html>");

        // The frames load, or post to, the service providers' origins only.
        var frameSources = string.Join(" ", requests
            .Select(x => x.Origin)
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct(StringComparer.OrdinalIgnoreCase));

        context.Response.AddSloCspHeaders(cspOptions, frameSources, IframeStyle.CreateCspHash(), nonce);
        context.Response.AddNoCacheHeaders();
        context.Response.StatusCode = StatusCodes.Status200OK;
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync(html.ToString(), Encoding.UTF8);
    }
}
