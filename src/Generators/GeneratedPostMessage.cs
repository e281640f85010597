using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Cydetra.Saml.Extensions;

namespace Cydetra.Saml.Generators;

/// <summary>
/// A message sent by the HTTP-POST binding: an HTML page whose form posts itself to the destination.
/// </summary>
public class GeneratedPostMessage : GeneratedMessage
{
    /// <summary>
    /// The script that submits the form. The binding service writes exactly
    /// <c>&lt;script&gt;</c> + this + <c>&lt;/script&gt;</c> after the form, so its hash is known
    /// in advance and the page needs no 'unsafe-inline'.
    /// </summary>
    internal const string AutoPostScript = "document.forms[0].submit();";

    /// <summary>
    /// The whole HTML page holding the form and the auto-post script.
    /// </summary>
    public string FormPostHtml { get; set; }

    /// <summary>
    /// The content security policy settings for the page; null uses the defaults.
    /// </summary>
    public SamlCspOptions CspOptions { get; set; }

    /// <summary>
    /// The destination is already the form's action, so it is not used here.
    /// </summary>
    public override async Task SetResponse(HttpContext context, string destination)
    {
        var cspOptions = CspOptions ?? new SamlCspOptions();

        // Only the auto-post script may run; everything else on the page is blocked. Browsers of
        // CSP level 1 do not know hashes, so they get 'unsafe-inline', which later levels ignore
        // when a hash is present.
        var scriptSources = $"'{AutoPostScript.CreateCspHash()}'";
        if (cspOptions.Level == SamlCspLevel.Level1)
        {
            scriptSources = "'unsafe-inline' " + scriptSources;
        }

        context.Response.AddCspHeaders($"default-src 'none'; script-src {scriptSources}", cspOptions.AddDeprecatedHeader);

        // The page carries a signed message for one use; it must not be kept by the browser or a proxy.
        context.Response.AddNoCacheHeaders();
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync(FormPostHtml, Encoding.UTF8);
    }
}
