using System;
using System.Collections.Generic;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Services;

/// <summary>
/// Picks a service provider's endpoint for a response.
/// </summary>
public interface ISamlEndpointService
{
    /// <summary>
    /// The assertion consumer service by URL and binding, by index, else the default or first one with a supported binding.
    /// </summary>
    Service GetAcsEndpoint(ICollection<Service> services, Uri assertionConsumerServiceUrl, string protocolBinding, int? index = null);

    /// <summary>
    /// The first single logout service with a Redirect, POST or Artifact binding.
    /// </summary>
    Service GetSloEndpoint(ICollection<Service> services);

    /// <summary>
    /// The artifact resolution service with the given index.
    /// </summary>
    Service GetArsEndpoint(ICollection<Service> services, int index);
}
