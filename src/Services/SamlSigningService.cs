using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Exceptions;

namespace Cydetra.Saml.Services;

/// <summary>
/// Signs SAML messages and assertions with an enveloped XML signature over the element's ID.
/// </summary>
public class SamlSigningService : ISamlSigningService
{
    private const string AssertionNamespace = "urn:oasis:names:tc:SAML:2.0:assertion";

    public XmlElement Sign(XmlElement element, X509Certificate2 certificate, SigningOptions options)
    {
        using var signingKey = certificate.GetRSAPrivateKey()
            ?? throw new SigningKeyException("The signing certificate has no RSA private key");

        // Over the owner document, so that the reference "#ID" resolves to the element where it
        // stands (SignedXml looks up "ID" as well as "Id" and "id").
        var signedXml = new SignedXml(element.OwnerDocument) { SigningKey = signingKey };
        signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        signedXml.SignedInfo.SignatureMethod = options.SignatureAlgorithm;

        var reference = new Reference("#" + element.GetAttribute("ID")) { DigestMethod = options.DigestAlgorithm };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigExcC14NTransform());
        signedXml.AddReference(reference);

        // The receiver may pick the verifying certificate from the message.
        var keyInfo = new KeyInfo();
        keyInfo.AddClause(new KeyInfoX509Data(certificate));
        signedXml.KeyInfo = keyInfo;

        signedXml.ComputeSignature();

        // The SAML schemas put the signature right after the Issuer; an element without one has
        // it first.
        var signature = element.OwnerDocument.ImportNode(signedXml.GetXml(), true);
        var issuer = element.ChildNodes
            .OfType<XmlElement>()
            .FirstOrDefault(x => x.LocalName == "Issuer" && x.NamespaceURI == AssertionNamespace);
        if (issuer != null)
        {
            element.InsertAfter(signature, issuer);
        }
        else
        {
            element.PrependChild(signature);
        }

        return element;
    }
}
