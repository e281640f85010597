using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading.Tasks;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Exceptions;
using Cydetra.Saml.Generators;

namespace Cydetra.Saml.Services;

/// <summary>
/// Encodes SAML messages and artifacts for the HTTP-Redirect and HTTP-POST bindings.
/// </summary>
public class SamlBindingService : ISamlBindingService
{
    private readonly ISamlSigningService signingService;

    public SamlBindingService(ISamlSigningService signingService)
    {
        this.signingService = signingService ?? throw new ArgumentNullException(nameof(signingService));
    }

    public Task<string> CreateRedirectBindingQueryString(RedirectBindingRequest request)
    {
        var query = new StringBuilder(request.MessageParameter).Append('=');
        if (request is SamlArtifactRedirectBindingRequest artifactRequest)
        {
            query.Append(Uri.EscapeDataString(artifactRequest.Artifact));
        }
        else
        {
            query.Append(Uri.EscapeDataString(Deflate(request.Message.OuterXml)));
        }

        if (!string.IsNullOrEmpty(request.RelayState))
        {
            query.Append("&RelayState=").Append(Uri.EscapeDataString(request.RelayState));
        }

        // An artifact is not signed: the receiver resolves the message over the back channel.
        if (request.SigningCertificate != null && request is not SamlArtifactRedirectBindingRequest)
        {
            // The plug-in signs with RSA-SHA256 only; another algorithm would be announced but not used.
            if (request.SignatureAlgorithm != SignedXml.XmlDsigRSASHA256Url)
            {
                throw new SamlNotSupportedException($"Unsupported signature algorithm '{request.SignatureAlgorithm}'");
            }

            query.Append("&SigAlg=").Append(Uri.EscapeDataString(request.SignatureAlgorithm));

            // The signature covers the query string built so far, exactly as it is sent
            // (SAML bindings 3.4.4.1).
            using var signingKey = request.SigningCertificate.GetRSAPrivateKey()
                ?? throw new SigningKeyException("The signing certificate has no RSA private key");
            var signature = signingKey.SignData(Encoding.UTF8.GetBytes(query.ToString()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            query.Append("&Signature=").Append(Uri.EscapeDataString(Convert.ToBase64String(signature)));
        }

        return Task.FromResult(query.ToString());
    }

    public Task<string> CreatePostBindingHtml(PostBindingRequest request)
    {
        string value;
        if (request is SamlArtifactPostBindingRequest artifactRequest)
        {
            value = artifactRequest.Artifact;
        }
        else
        {
            if (request.SigningCertificate != null)
            {
                this.signingService.Sign(request.Message.DocumentElement, request.SigningCertificate, new SigningOptions
                {
                    SignatureAlgorithm = request.SignatureAlgorithm,
                    DigestAlgorithm = request.SigningOptions.DigestAlgorithm
                });
            }

            value = Convert.ToBase64String(Encoding.UTF8.GetBytes(request.Message.OuterXml));
        }

        var html = new StringBuilder()
            .Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"/><title>Continue</title></head><body>")
            .Append("<form method=\"post\" action=\"").Append(WebUtility.HtmlEncode(request.Destination)).Append("\">")
            .Append("<input type=\"hidden\" name=\"").Append(WebUtility.HtmlEncode(request.MessageParameter))
            .Append("\" value=\"").Append(WebUtility.HtmlEncode(value)).Append("\"/>");

        if (!string.IsNullOrEmpty(request.RelayState))
        {
            html.Append("<input type=\"hidden\" name=\"RelayState\" value=\"").Append(WebUtility.HtmlEncode(request.RelayState)).Append("\"/>");
        }

        // Without scripts the user sends the form; with them the one script the page's CSP allows
        // (by its hash) sends it.
        html.Append("<noscript><button type=\"submit\">Continue</button></noscript></form>")
            .Append("<script>").Append(GeneratedPostMessage.AutoPostScript).Append("</script>")
            .Append("</body></html>");

        return Task.FromResult(html.ToString());
    }

    /// <summary>
    /// Raw DEFLATE (no zlib header or checksum) then base64, as the redirect binding wants.
    /// </summary>
    private static string Deflate(string xml)
    {
        using var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal))
        {
            var bytes = Encoding.UTF8.GetBytes(xml);
            deflate.Write(bytes, 0, bytes.Length);
        }

        return Convert.ToBase64String(output.ToArray());
    }
}
