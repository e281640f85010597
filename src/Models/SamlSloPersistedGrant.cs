/*
 * Persistable holder of iterative single logout state: the constructor stores the data and sets
 * Type to SAMLRequest, and Update replaces the stored data.
 */
using System;

namespace Cydetra.Saml.Models
{
    public class SamlSloPersistedGrant : SamlPersistedGrant
    {
        public SamlSloPersistedGrant()
        {
        }
        
        public SamlSloPersistedGrant(SamlIterativeSloData sloData)
        {
            SloData = sloData;
            Type = "SAMLRequest";
        }

        public void Update(SamlIterativeSloData sloData)
        {
            SloData = sloData;
        }

        public SamlIterativeSloData SloData { get; set; }
    }
}
