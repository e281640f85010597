/*
 * Serves this identity provider's SAML metadata. A GET builds an entity descriptor from the
 * configured root URL and issuer URI, serializes it to XML, and wraps the XML in a metadata
 * result. Other methods get 405 with no generation work.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Endpoints.Results;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Services;

namespace Cydetra.Saml.Endpoints;

#pragma warning disable CA1031

internal class SamlMetadataEndpoint : ISamlEndpointHandler
{
    private readonly IIdentityProviderMetadataGenerator metadataResponseGenerator;
    private readonly ISamlMetadataSerializer metadataSerializer;
    private readonly ISamlPathConfiguration pathConfiguration;
    private readonly ILogger<SamlMetadataEndpoint> logger;

    public SamlMetadataEndpoint(
        IIdentityProviderMetadataGenerator metadataResponseGenerator,
        ISamlMetadataSerializer metadataSerializer,
        ISamlPathConfiguration pathConfiguration,
        ILogger<SamlMetadataEndpoint> logger)
    {
        this.metadataResponseGenerator = metadataResponseGenerator ?? throw new ArgumentNullException(nameof(metadataResponseGenerator));
        this.metadataSerializer = metadataSerializer ?? throw new ArgumentNullException(nameof(metadataSerializer));
        this.pathConfiguration = pathConfiguration ?? throw new ArgumentNullException(nameof(pathConfiguration));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// This method is not async. A rejected method returns a completed task directly, and the
    /// inequality check is an ordinal, case-sensitive comparison, so only "GET" passes.
    /// </summary>
    public Task<ISamlEndpointResult> Process(HttpContext context)
    {
        if (context.Request.Method != HttpMethods.Get)
        {
            logger.LogWarning("Metadata endpoint only supports GET requests");
            return Task.FromResult<ISamlEndpointResult>(new SamlStatusCodeResult(HttpStatusCode.MethodNotAllowed));
        }

        return Metadata();
    }

    private async Task<ISamlEndpointResult> Metadata()
    {
        logger.LogDebug("Start metadata request");

        // Both values are read from path configuration on every request, so the metadata always
        // reflects the current configuration.
        string rootUrl = pathConfiguration.RootUrl;
        string issuerUri = pathConfiguration.IssuerUri;

        // Generation runs before serialization. Nothing here catches exceptions, so a failure in
        // either step propagates to the caller.
        Models.SamlEntityDescriptor md = await metadataResponseGenerator.GenerateMetadata(rootUrl, issuerUri);

        string xml = await metadataSerializer.Serialize(md);

        return new MetadataResult(xml);
    }
}
