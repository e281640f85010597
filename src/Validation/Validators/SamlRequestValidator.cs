using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// Innermost step of the request chains: takes the SAML message out of the received parameters
    /// and undoes the binding's encoding, so the steps outside can parse it.
    /// </summary>
    internal class SamlRequestValidator : IValidator
    {
        private const string RedirectBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect";
        private const string PostBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
        private const string ArtifactBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact";

        private readonly NameValueCollection parameters;
        private readonly string bindingType;
        private readonly string rawUrl;
        private readonly string rootUrl;
        private readonly ClaimsPrincipal subject;

        /// <summary>
        /// issuerUri is what the callers pass; no step of the chains reads it.
        /// </summary>
        public SamlRequestValidator(NameValueCollection parameters, string bindingType, string rawUrl, string rootUrl, string issuerUri, ClaimsPrincipal subject)
        {
            this.parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
            this.bindingType = bindingType ?? throw new ArgumentNullException(nameof(bindingType));
            this.rawUrl = rawUrl;
            this.rootUrl = rootUrl;
            this.subject = subject;
        }

        public Task<SamlValidationResult> Validate()
        {
            var message = new ValidatedSamlMessage
            {
                BindingType = this.bindingType,
                Raw = this.parameters,
                RawUrl = this.rawUrl,
                RootUrl = this.rootUrl,
                Subject = this.subject,
                RelayState = this.parameters["RelayState"]
            };

            // The artifact binding arrives here with the ArtifactResponse the SLO endpoint resolved
            // from SAMLart; the other bindings carry the message itself. A request is looked for
            // before a response, as the endpoint dispatches.
            string parameterName;
            if (this.bindingType == ArtifactBinding)
            {
                parameterName = "ArtifactResponse";
            }
            else
            {
                parameterName = this.parameters["SAMLRequest"] != null ? "SAMLRequest" : "SAMLResponse";
            }

            string error = parameterName == "SAMLResponse" ? "Invalid SAML Response" : "Invalid SAML Request";

            var value = this.parameters[parameterName];
            if (string.IsNullOrWhiteSpace(value))
            {
                return Task.FromResult(new SamlValidationResult(message, "invalid_request", $"Missing {parameterName} parameter"));
            }

            message.RawSamlMessage = value;

            if (this.bindingType == RedirectBinding)
            {
                // Kept for the signature step, which checks the query string signature.
                message.Signature = this.parameters["Signature"];
            }

            try
            {
                switch (this.bindingType)
                {
                    case RedirectBinding:
                        message.DecodedRawSamlMessage = Inflate(Convert.FromBase64String(value));
                        break;
                    case PostBinding:
                        message.DecodedRawSamlMessage = Encoding.UTF8.GetString(Convert.FromBase64String(value));
                        break;
                    case ArtifactBinding:
                        message.DecodedRawSamlMessage = value;
                        break;
                    default:
                        return Task.FromResult(new SamlValidationResult(message, "invalid_request", $"Unsupported binding '{this.bindingType}'"));
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidDataException)
            {
                return Task.FromResult(new SamlValidationResult(message, error, $"Unable to decode {parameterName}", ex.Message));
            }

            if (string.IsNullOrWhiteSpace(message.DecodedRawSamlMessage))
            {
                return Task.FromResult(new SamlValidationResult(message, error, $"Empty {parameterName}"));
            }

            return Task.FromResult(new SamlValidationResult(message));
        }

        /// <summary>
        /// The redirect binding deflates the message without zlib header or checksum (raw DEFLATE).
        /// </summary>
        private static string Inflate(byte[] deflated)
        {
            using (var input = new MemoryStream(deflated))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var reader = new StreamReader(deflate, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
