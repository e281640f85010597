using System;
using System.Collections.Generic;
using System.Linq;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Services;

/// <inheritdoc />
public class SamlEndpointService : ISamlEndpointService
{
    // The bindings the plug-in can send a response or logout message by.
    private static readonly string[] SupportedBindings =
    {
        "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect",
        "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST",
        "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact",
    };

    /// <summary>
    /// The assertion consumer service named by URL (and binding when given) or by index, else the
    /// default or first one with the requested or a supported binding (null when there is none).
    /// Only endpoints with a supported binding are considered, so the caller can always answer by
    /// the chosen one's binding. A URL or index that names no such endpoint, or a URL together
    /// with an index, is an <see cref="ArgumentException"/>, which the validator turns into an
    /// error for the service provider.
    /// </summary>
    public Service GetAcsEndpoint(ICollection<Service> services, Uri assertionConsumerServiceUrl, string protocolBinding, int? index = null)
    {
        // SAML core 3.4.1: AssertionConsumerServiceURL and AssertionConsumerServiceIndex are
        // mutually exclusive.
        if (assertionConsumerServiceUrl != null && index.HasValue)
        {
            throw new ArgumentException("AssertionConsumerServiceURL and AssertionConsumerServiceIndex must not both be given");
        }

        var candidates = services.Where(x => SupportedBindings.Contains(x.Binding)).ToList();

        if (assertionConsumerServiceUrl != null)
        {
            // The ACS URL must be one the service provider registered, or the response could be
            // sent to anyone who names a URL.
            return candidates.FirstOrDefault(x =>
                       IsLocation(x, assertionConsumerServiceUrl) && (protocolBinding == null || x.Binding == protocolBinding))
                   ?? throw new ArgumentException(
                       $"No assertion consumer service with a supported binding matches URL '{assertionConsumerServiceUrl}'" +
                       (protocolBinding != null ? $" and binding '{protocolBinding}'" : string.Empty));
        }

        if (index.HasValue)
        {
            // The index names the endpoint, binding included (SAML core 3.4.1).
            return candidates.FirstOrDefault(x => x.Index == index.Value)
                   ?? throw new ArgumentException($"No assertion consumer service with a supported binding has index {index.Value}");
        }

        if (protocolBinding != null)
        {
            candidates = candidates.Where(x => x.Binding == protocolBinding).ToList();
        }

        return candidates.FirstOrDefault(x => x.IsDefault) ?? candidates.FirstOrDefault();
    }

    /// <inheritdoc />
    public Service GetSloEndpoint(ICollection<Service> services)
    {
        return services.FirstOrDefault(x => SupportedBindings.Contains(x.Binding));
    }

    /// <inheritdoc />
    public Service GetArsEndpoint(ICollection<Service> services, int index)
    {
        return services.FirstOrDefault(x => x.Index == index);
    }

    private static bool IsLocation(Service service, Uri url)
    {
        // Compared as URIs, so a configured "https://sp.example" matches a requested
        // "https://sp.example/" and host case does not matter.
        return Uri.TryCreate(service.Location, UriKind.Absolute, out var location) && location == url;
    }
}
