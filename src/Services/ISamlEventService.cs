/*
 * Contract for raising a SAML event; callers await the returned task.
 */
using System.Threading.Tasks;
using Cydetra.Saml.Events;

namespace Cydetra.Saml.Services;

public interface ISamlEventService
{
    Task RaiseAsync(SamlEvent evt);
}
