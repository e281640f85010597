/*
 * Contract for keeping three kinds of data by string key: validated SAML requests, artifact data
 * and iterative SLO data. Artifacts and SLO data are stored under a key the caller supplies.
 * StoreRequest instead returns a string. Only artifacts have a remove method.
 */
using System.Threading.Tasks;
using Cydetra.Saml.Models;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Services;

public interface ISamlPersistedGrantService
{
    Task<ValidatedSamlMessage> GetRequest(string key);
    Task<string> StoreRequest(ValidatedSamlMessage request);
    
    Task<SamlArtifactData> GetArtifact(string artifact);
    Task StoreArtifact(string artifact, SamlArtifactData artifactData);
    Task RemoveArtifact(string artifact);
    
    Task StoreSloData(string relayState, SamlIterativeSloData sloData);
    Task<SamlIterativeSloData> GetSloData(string relayState);
}
