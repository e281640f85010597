/*
 * Adds AuthnRequest checks on top of an inner validator: it runs the inner one first and passes
 * any error through, then parses the decoded message into a request and checks its type, ID,
 * requested binding and issuer. It stores the parsed request and the requested subject on the
 * validated message for later steps.
 */
using System;
using System.Threading.Tasks;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Validation.Validators
{
    internal class SamlAuthenticationRequestValidator : ValidatorDecorator
    {
        public SamlAuthenticationRequestValidator(IValidator validator)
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

            SamlRequest samlRequest;
            try
            {
                // For artifact binding the raw text is a wrapper; the inner request XML replaces
                // the decoded message so later steps see the AuthnRequest itself.
                if (validatedMessage.BindingType == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact")
                {
                    var artifactSamlRequest = new SamlArtifactRequestWrapper(validatedMessage.DecodedRawSamlMessage);
                    validatedMessage.DecodedRawSamlMessage = artifactSamlRequest.SamlRequestXml;
                    samlRequest = artifactSamlRequest;
                }
                else
                {
                    samlRequest = new SamlRequest(validatedMessage.DecodedRawSamlMessage);
                }
            }
            catch (Exception ex)
            {
                // Any parse failure becomes an invalid result carrying the exception message
                // rather than propagating.
                return Invalid(validatedMessage, "Invalid SAML Request", ex.Message);
            }

            if (samlRequest.Type != "AuthnRequest")
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "Invalid request type");
            }

            if (string.IsNullOrWhiteSpace(samlRequest.Id?.Value))
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "SAMLRequest is missing ID");
            }

            // A request with no ProtocolBinding passes; only HTTP-Redirect and SOAP are refused as
            // requested response bindings.
            if (samlRequest.ProtocolBinding != null
                && (samlRequest.ProtocolBinding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect"
                    || samlRequest.ProtocolBinding == "urn:oasis:names:tc:SAML:2.0:bindings:SOAP"))
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "Unsupported protocol binding requested");
            }

            // An issuer ID is required because ServiceProviderValidator looks up the service
            // provider by it.
            if (string.IsNullOrWhiteSpace(samlRequest.Issuer?.Id))
            {
                return Invalid(validatedMessage, "Invalid SAML Request", "SAMLRequest is missing issuer");
            }

            validatedMessage.RequestedSubject = samlRequest.Subject;

            validatedMessage.Message = samlRequest;

            return new SamlValidationResult(validatedMessage);
        }
    }
}
