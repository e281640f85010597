/*
 * Runs the wrapped validator first and returns its error unchanged. It then parses the decoded
 * message and accepts it only if it is an AuthnRequest with an ID and an issuer, and with either
 * no protocol binding or HTTP-POST. On success the parsed request is stored in the validated
 * message so outer validators can use it.
 */
using System;
using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Validation.Validators
{
    internal class Saml2AuthenticationRequestValidator : ValidatorDecorator
    {
        public Saml2AuthenticationRequestValidator(IValidator validator)
            : base(validator) { }

        public override async Task<SamlValidationResult> Validate()
        {
            var result = await base.Validate();

            if (result.IsError)
            {
                return result;
            }

            var validatedMessage = result.ValidatedMessage;
            Saml2Request samlRequest;
            try
            {
                // For the HTTP-Artifact binding, the decoded message is wrapped, and the wrapper's
                // SamlRequestXml replaces DecodedRawSamlMessage so later steps see only the inner
                // request.
                if (validatedMessage.BindingType == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact")
                {
                    var wrapper = new SamlArtifactRequestWrapper(validatedMessage.DecodedRawSamlMessage);
                    validatedMessage.DecodedRawSamlMessage = wrapper.SamlRequestXml;
                    samlRequest = wrapper;
                }
                else
                {
                    samlRequest = new Saml2Request(validatedMessage.DecodedRawSamlMessage);
                }
            }
            catch (Exception e)
            {
                // A parse failure of any kind becomes an Invalid result carrying the exception
                // message instead of propagating.
                return Invalid(validatedMessage, "Invalid SAML Request", e.Message);
            }

            if (samlRequest.Type != "AuthnRequest")
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "Invalid request type");
            }

            if (String.IsNullOrWhiteSpace(samlRequest.Id?.Value))
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "SAMLRequest is missing ID");
            }

            // A missing ProtocolBinding is accepted; any value other than HTTP-POST fails.
            if (samlRequest.ProtocolBinding != null && samlRequest.ProtocolBinding != "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST")
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "Unsupported protocol binding requested");
            }

            if (String.IsNullOrWhiteSpace(samlRequest.Issuer?.Id))
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "SAMLRequest is missing issuer");
            }

            validatedMessage.Message = samlRequest;

            return new SamlValidationResult(validatedMessage);
        }
    }
}
