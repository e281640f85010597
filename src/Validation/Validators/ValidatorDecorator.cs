using System;
using System.Globalization;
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
        /// The outcome of a signature step: a missing signature fails only when one is required, and
        /// one that is present is checked against the service provider's certificates.
        /// </summary>
        protected SamlValidationResult SignatureResult(ValidatedSamlMessage message, bool requireSignature, bool isSigned, Func<bool> isValid)
        {
            var error = InvalidMessageError(message.Message);
            if (!isSigned)
            {
                return requireSignature
                    ? Invalid(message, error, "Missing signature", "A signed message is required")
                    : new SamlValidationResult(message);
            }

            if (!isValid())
            {
                return Invalid(message, error, "Invalid signature",
                    $"Checked against {message.ServiceProvider.SigningCertificates.Count()} signing certificate(s) of service provider '{message.ServiceProvider.EntityId}'");
            }

            return new SamlValidationResult(message);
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
        /// The SAML message element of a decoded message: the root, or for the artifact binding the
        /// message the ArtifactResponse carries. Null when an ArtifactResponse carries nothing.
        /// </summary>
        protected static XmlElement GetSamlMessageElement(string xml)
        {
            var root = SamlMessage.LoadXml(xml).DocumentElement;
            return root.NamespaceURI == SamlMessage.ProtocolNamespace && root.LocalName == "ArtifactResponse"
                ? SamlArtifactResponse.GetCarriedMessage(root)
                : root;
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
