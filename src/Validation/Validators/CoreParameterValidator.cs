using System;
using System.Threading.Tasks;
using System.Xml;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Validation.Validators
{
    /// <summary>
    /// Parses the decoded XML into the message it holds and checks the parameters every SAML
    /// message must carry: ID, Version 2.0, IssueInstant and Issuer.
    /// </summary>
    internal class CoreParameterValidator : ValidatorDecorator
    {
        private const string ArtifactBinding = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact";

        public CoreParameterValidator(IValidator validator)
            : base(validator)
        {
        }

        public override async Task<SamlValidationResult> Validate()
        {
            var previousResult = await base.Validate();

            if (previousResult.IsError)
            {
                return previousResult;
            }

            var validatedMessage = previousResult.ValidatedMessage;

            // Until the message is parsed, its kind is known only from the parameter it came in.
            var isArtifact = validatedMessage.BindingType == ArtifactBinding;
            bool isResponse = !isArtifact && validatedMessage.Raw["SAMLRequest"] == null;
            string error = isResponse ? "Invalid SAML Response" : "Invalid SAML Request";

            XmlElement messageElement;
            SamlMessage samlMessage;
            try
            {
                // For the artifact binding the decoded XML is the ArtifactResponse, and what is
                // checked is the message it carries. DecodedRawSamlMessage keeps the
                // ArtifactResponse, because the AuthnRequest step of the sign-on chain unwraps it
                // itself.
                messageElement = GetSamlMessageElement(validatedMessage.DecodedRawSamlMessage);
                if (messageElement == null)
                {
                    return Invalid(validatedMessage, error, "ArtifactResponse carries no SAML message");
                }

                var xml = validatedMessage.DecodedRawSamlMessage;
                if (isArtifact)
                {
                    isResponse = !messageElement.LocalName.EndsWith("Request", StringComparison.Ordinal);
                    error = isResponse ? "Invalid SAML Response" : "Invalid SAML Request";
                    xml = SamlMessage.GetStandaloneXml(messageElement);
                }

                samlMessage = isResponse ? new SamlResponse(xml) : new SamlRequest(xml);
            }
            catch (Exception ex)
            {
                return Invalid(validatedMessage, error, ex.Message);
            }

            string messageName = isResponse ? "SAMLResponse" : "SAMLRequest";

            if (string.IsNullOrWhiteSpace(samlMessage.Id?.Value))
            {
                return Invalid(validatedMessage, error, $"{messageName} is missing ID");
            }

            // Version is not part of the parsed message, so it is read from the element.
            var version = messageElement.GetAttributeNode("Version")?.Value;
            if (version != "2.0")
            {
                return Invalid(validatedMessage, error, $"{messageName} has an unsupported version", $"Received version: '{version}'. Expected: '2.0'");
            }

            if (string.IsNullOrWhiteSpace(samlMessage.IssueInstant))
            {
                return Invalid(validatedMessage, error, $"{messageName} is missing IssueInstant");
            }

            if (string.IsNullOrWhiteSpace(samlMessage.Issuer?.Id))
            {
                return Invalid(validatedMessage, error, $"{messageName} is missing issuer");
            }

            validatedMessage.Message = samlMessage;

            return new SamlValidationResult(validatedMessage);
        }
    }
}
