namespace Cydetra.IdentityModel.Metadata
{
    /// <summary>
    /// The identifier of a SAML entity (its entityID, and the value of an Issuer element).
    /// </summary>
    public class EntityId
    {
        public EntityId(string id)
        {
            // Not checked for null: a stored request without an entity id is rebuilt with an
            // empty issuer (SamlPersistedGrantService), and validators test Issuer.Id for blanks.
            this.Id = id;
        }

        public string Id { get; }
    }
}
