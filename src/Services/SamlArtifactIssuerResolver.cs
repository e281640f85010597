/*
 * Finds the service provider whose artifact source ID equals the given bytes. It computes the
 * source ID for each stored entity ID and compares the bytes in order.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cydetra.Saml.Stores;

namespace Cydetra.Saml.Services;

public class SamlArtifactIssuerResolver(
    IServiceProviderStore serviceProviderStore, 
    ISamlArtifactService artifactService) 
    : ISamlArtifactIssuerResolver
{
    private readonly IServiceProviderStore serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException(nameof(serviceProviderStore));
    private readonly ISamlArtifactService artifactService = artifactService ?? throw new ArgumentNullException(nameof(artifactService));

    /// <summary>
    /// A null or empty source ID throws. A null entity list or no match returns null.
    /// </summary>
    public async Task<Cydetra.Saml.Models.ServiceProvider?> ResolveServiceProvider(byte[] artifactSourceId)
    {
        if (artifactSourceId == null || !artifactSourceId.Any())
        {
            throw new ArgumentException("Invalid Source ID");
        }
        var entityIds = await serviceProviderStore.GetAllEntityIds();
        // This is a linear scan with one CreateSourceId call per entity ID, and it stops at the
        // first match.
        var entityId = entityIds?.FirstOrDefault(x => 
            artifactService.CreateSourceId(x).SequenceEqual(artifactSourceId));
        return entityId != null ? await serviceProviderStore.FindServiceProviderByEntityId(entityId) : null;
    }
}
