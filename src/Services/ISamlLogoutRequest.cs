/*
 * Read-only view of a logout request: the requesting and other service provider ids, the subject
 * and the session.
 */
using System.Collections.Generic;

namespace Cydetra.Saml.Services;

public interface ISamlLogoutRequest
{
    string RequestingServiceProviderId { get; }
    IEnumerable<string> ServiceProviderIds { get; }
    string SubjectId { get; }
    string SessionId { get; }
}
