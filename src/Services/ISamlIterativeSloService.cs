/*
 * Contract for iterative SLO: start from a logout id and completion URL, then advance by relay
 * state.
 */
using System.Threading.Tasks;
using Cydetra.Saml.Services.Models;

namespace Cydetra.Saml.Services;

public interface ISamlIterativeSloService
{
    Task<SamlIterativeSloResult> InitializeSlo(string logoutId, string completionUrl);
    Task<SamlIterativeSloResult> GenerateNextSloRequest(string relayState);
}
