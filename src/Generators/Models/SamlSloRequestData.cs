/*
 * Carries the inputs for one logout request: sender, target URL and entity, subject, relay state,
 * and the artifact endpoint index.
 */
using System;
using Cydetra.IdentityModel.Metadata;

namespace Cydetra.Saml.Generators.Models
{
    public class SamlSloRequestData
    {
        public EntityId Issuer { get; set; }

        public string RelayState { get; set; }

        public Uri Destination { get; set; }

        public string Subject { get; set; }

        public EntityId DestinationEntityId { get; set; }

        public int IssuerArsEndpointIndex { get; set; }
    }
}
