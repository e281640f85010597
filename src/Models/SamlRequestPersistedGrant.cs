/*
 * Persistable copy of a validated SAML request. The constructor copies its id, relay state,
 * binding, raw parameters, URL, response destination, service provider entity id and any requested
 * NameID into plain properties, and sets Type to SAMLRequest. The parameterless constructors leave
 * every property unset.
 */
using Cydetra.Saml;
using Cydetra.Saml.Validation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cydetra.Saml.Models
{
    public class SamlRequestPersistedGrant : SamlPersistedGrant
    {
        public SamlRequestPersistedGrant()
        {
        }
        
        public SamlRequestPersistedGrant(ValidatedSamlMessage request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            
            // Message and its Id are dereferenced without null checks, so both must be set on the
            // validated request.
            RequestId = request.Message.Id.Value;
            RelayState = request.RelayState;
            BindingType = request.BindingType;
            // A null Raw collection leaves Parameters null rather than empty; otherwise each key
            // maps to the collection's value for that key.
            Parameters = request.Raw?.AllKeys.ToDictionary(x => x, x => request.Raw[x]);
            RawUrl = request.RawUrl;
            ResponseDestination = request.ResponseDestination;
            EntityId = request.ServiceProvider?.EntityId;
            Type = "SAMLRequest";

            // The requested subject is stored only when a NameID exists; its format is optional
            // and stays null when absent.
            if (request.RequestedSubject?.NameId != null)
            {
                RequestedSubject = new RequestedSubjectPersistedGrant
                {
                    NameId = request.RequestedSubject.NameId.Value,
                    NameIdFormat = request.RequestedSubject.NameId.Format?.OriginalString
                };
            }
        }

        public string RequestId { get; set; }
        public string RelayState { get; set; }
        public string BindingType { get; set; }
        public Dictionary<string, string> Parameters { get; set; }
        public string RawUrl { get; set; }
        public Service ResponseDestination { get; set; }

        public RequestedSubjectPersistedGrant RequestedSubject { get; set; }

        public class RequestedSubjectPersistedGrant
        {
            public string NameId { get; set; }
            public string NameIdFormat { get; set; }

            public RequestedSubjectPersistedGrant()
            {
            }
        }
    }
}
