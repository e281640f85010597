/*
 * Flat snapshot of a single sign-on exchange for logging. The constructor copies the client,
 * subject, binding, relay state and error fields, and ToString serializes the snapshot with
 * LogSerializer.
 */
using Cydetra.Saml.Extensions;
using System.Security.Principal;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Logging
{
    internal class SingleSignOnResponseLog
    {
        public string SubjectId { get; set; }
        public string ClientId { get; set; }
        public string BindingType { get; set; }
        public string RelayState { get; set; }
        public string Error { get; set; }
        public string ErrorDescription { get; set; }

        public SingleSignOnResponseLog(ValidatedSamlMessage request, GeneratedMessage response)
        {
            // Every read is null-conditional, so a null request or response leaves the matching
            // properties null instead of throwing.
            ClientId = request?.Client?.ClientId;
            SubjectId = request?.Subject?.GetSubjectId();
            BindingType = request?.BindingType;
            RelayState = request?.RelayState;
            Error = response?.Error;
            ErrorDescription = response?.ErrorDescription;
        }

        public override string ToString()
        {
            return LogSerializer.Serialize(this);
        }
    }
}
