using Cydetra.Saml.Extensions;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Logging
{
    /// <summary>
    /// Snapshot of a validated (or rejected) SAML message, written to the log as serialized text.
    /// </summary>
    internal class ValidatedSamlMessageLog
    {
        public string ClientId { get; set; }
        public string ServiceProviderEntityId { get; set; }
        public string SubjectId { get; set; }
        public string BindingType { get; set; }
        public string RelayState { get; set; }
        public string MessageType { get; set; }
        public string MessageId { get; set; }
        public string Issuer { get; set; }
        public string IssueInstant { get; set; }
        public string Destination { get; set; }
        public string ResponseDestination { get; set; }

        /// <summary>
        /// The message may be null, or filled only as far as validation got; the fields it lacks
        /// stay null and are left out of the log.
        /// </summary>
        public ValidatedSamlMessageLog(ValidatedSamlMessage message)
        {
            ClientId = message?.Client?.ClientId;
            ServiceProviderEntityId = message?.ServiceProvider?.EntityId;
            SubjectId = message?.Subject?.GetSubjectId();
            BindingType = message?.BindingType;
            RelayState = message?.RelayState;
            MessageType = message?.Message?.Type;
            MessageId = message?.Message?.Id?.Value;
            Issuer = message?.Message?.Issuer?.Id;
            IssueInstant = message?.Message?.IssueInstant;
            Destination = message?.Message?.Destination?.OriginalString;
            ResponseDestination = message?.ResponseDestination?.Location;
        }

        public override string ToString()
        {
            return LogSerializer.Serialize(this);
        }
    }
}
