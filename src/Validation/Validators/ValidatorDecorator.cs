using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// A validation step wrapped around an inner one. Overrides call base.Validate() first and add
    /// their check only when the inner steps passed, so the innermost step runs first.
    /// </summary>
    internal abstract class ValidatorDecorator : IValidator
    {
        private const string ProtocolNamespace = "urn:oasis:names:tc:SAML:2.0:protocol";
        private const string XmlDsigNamespace = "http://www.w3.org/2000/09/xmldsig#";

        private readonly IValidator validator;

        protected ValidatorDecorator(IValidator validator)
        {
            this.validator = validator ?? throw new ArgumentNullException(nameof(validator));
        }

        /// <summary>
        /// Runs the inner validator.
        /// </summary>
        public virtual Task<SamlValidationResult> Validate()
        {
            return this.validator.Validate();
        }

        protected SamlValidationResult Invalid(ValidatedSamlMessage message, string error, string errorDescription, string debugDetails = null)
        {
            return new SamlValidationResult(message, error, errorDescription, debugDetails);
        }

        /// <summary>
        /// The error the neighbouring validators use for a rejected message of this kind.
        /// </summary>
        protected static string InvalidMessageError(SamlMessage message)
        {
            // SamlArtifactResponse is a SamlResponse, so it is tested first.
            switch (message)
            {
                case SamlArtifactResponse:
                    return "Invalid SAML ArtifactResponse";
                case SamlResponse:
                    return "Invalid SAML Response";
                case SamlArtifactResolutionRequest:
                    return "Invalid SAML ArtifactResolve Request";
                default:
                    return "Invalid SAML Request";
            }
        }

        /// <summary>
        /// Reads a SAML time (xs:dateTime, UTC in SAML) as a UTC DateTime.
        /// </summary>
        protected static bool TryParseSamlTime(string value, out DateTime time)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time);
        }

        /// <summary>
        /// Loads a received message. No DTD and no resolver, since the XML comes from outside;
        /// whitespace is kept so that signatures over it still verify.
        /// </summary>
        protected static XmlDocument LoadXml(string xml)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            var document = new XmlDocument { XmlResolver = null, PreserveWhitespace = true };
            using (var stringReader = new StringReader(xml))
            using (var reader = XmlReader.Create(stringReader, settings))
            {
                document.Load(reader);
            }

            return document;
        }

        /// <summary>
        /// The SAML message element of a decoded message: the root, or for the artifact binding the
        /// message the ArtifactResponse carries (the element after its Status). Null when an
        /// ArtifactResponse carries nothing.
        /// </summary>
        protected static XmlElement GetSamlMessageElement(XmlDocument document)
        {
            var root = document.DocumentElement;
            if (root == null || root.NamespaceURI != ProtocolNamespace || root.LocalName != "ArtifactResponse")
            {
                return root;
            }

            return root.ChildNodes
                .OfType<XmlElement>()
                .SkipWhile(x => !(x.NamespaceURI == ProtocolNamespace && x.LocalName == "Status"))
                .Skip(1)
                .FirstOrDefault();
        }

        /// <summary>
        /// Whether the element carries an enveloped signature: a ds:Signature child of its own.
        /// </summary>
        protected static bool HasEnvelopedSignature(XmlElement element)
        {
            return element.ChildNodes
                .OfType<XmlElement>()
                .Any(x => x.NamespaceURI == XmlDsigNamespace && x.LocalName == "Signature");
        }
    }
}
