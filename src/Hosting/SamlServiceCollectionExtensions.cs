using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Endpoints;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Hosting;
using Cydetra.Saml.MessageSerialization;
using Cydetra.Saml.MessageSerialization.Interfaces;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation;

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>
    /// Registers the SAML identity provider plug-in. The host registers what only it can give:
    /// clients, the user's session, claims, logout messages, errors, keys, events, paths and its
    /// subclass of <see cref="SamlBaseIterativeSloService"/>.
    /// </summary>
    public static class SamlServiceCollectionExtensions
    {
        public static IServiceCollection AddSamlPlugin(this IServiceCollection services, Action<SamlIdpOptions> configure)
        {
            // One options instance serves every type the classes ask for, so a setting cannot differ
            // between them.
            var options = new SamlIdpOptions();
            configure(options);
            services.AddSingleton(options);
            services.AddSingleton<SamlOptions>(options);
            services.AddSingleton(options.CspOptions);
            services.AddSingleton(new SigningOptions());
            services.AddSingleton<SamlConfigVerificationStatus>();

            // The router takes the first path that is a segment prefix of the request, so the
            // endpoint root, which prefixes all others, must come last. "/sso" also covers
            // "/sso/login"; "/slo" covers "/slo/callback" and "/slo/complete".
            var root = options.SamlEndpoint.EnsureLeadingSlash().RemoveTrailingSlash();
            services.AddSingleton(new Dictionary<string, SamlEndpointName>
            {
                { root + "/sso", SamlEndpointName.Sso },
                { root + "/slo", SamlEndpointName.Slo },
                { root + "/ars", SamlEndpointName.Ars },
                { root, SamlEndpointName.Metadata }
            });
            services.AddSingleton(new SamlEndpointMapping { Endpoint = SamlEndpointName.Metadata, Handler = typeof(SamlMetadataEndpoint) });
            services.AddSingleton(new SamlEndpointMapping { Endpoint = SamlEndpointName.Sso, Handler = typeof(SamlSingleSignOnEndpoint) });
            services.AddSingleton(new SamlEndpointMapping { Endpoint = SamlEndpointName.Slo, Handler = typeof(SamlSingleLogoutEndpoint) });
            services.AddSingleton(new SamlEndpointMapping { Endpoint = SamlEndpointName.Ars, Handler = typeof(SamlArtifactResolutionEndpoint) });
            services.AddSingleton<ISamlEndpointRouter, SamlEndpointRouter>();
            services.AddScoped<ISamlRequestHandler, SamlRequestHandler>();

            // The router resolves handlers by their own type.
            services.AddScoped<SamlMetadataEndpoint>();
            services.AddScoped<SamlSingleSignOnEndpoint>();
            services.AddScoped<SamlSingleLogoutEndpoint>();
            services.AddScoped<SamlArtifactResolutionEndpoint>();

            // Resolved from the root provider at startup, so it cannot be scoped.
            services.AddSingleton<ISamlStartupValidator, SamlStartupValidator>();

            // Stateless and independent of the host's services: one instance serves all requests.
            services.AddSingleton<IDateTimeService, DateTimeService>();
            services.AddSingleton<ISamlTimeComparer, SamlTimeComparer>();
            services.AddSingleton<ISamlNameValueCollectionConverter, SamlNameValueCollectionConverter>();
            services.AddSingleton<ISamlArtifactService, SamlArtifactService>();
            services.AddSingleton<ISamlMessageXmlSerializer, SamlMessageXmlSerializer>();
            services.AddSingleton<ISamlSigningService, SamlSigningService>();
            services.AddSingleton<ISamlSignatureValidationService, SamlSignatureValidationService>();
            services.AddSingleton<ISamlEndpointService, SamlEndpointService>();
            services.AddSingleton<ISamlNameIdService, SamlNameIdService>();
            services.AddSingleton<ISamlEncryptionService, SamlEncryptionService>();
            services.AddSingleton<ISamlNameIdGenerator, SamlNameIdGenerator>();
            services.AddSingleton<ICustomSamlSingleSignOnGenerator, DefaultCustomSamlSingleSignOnGenerator>();
            services.AddSingleton<ISamlBindingService, SamlBindingService>();
            services.AddSingleton<ISamlMetadataSerializer, SamlMetadataSerializer>();
            services.AddSingleton<ISoapRequestService, SoapRequestService>();

            // Scoped: these depend, directly or through others, on the host's stores, session, claims
            // and keys, which a host may register per request.
            services.AddScoped<ISamlSigningCertificateStore, SamlSigningCertificateStore>();
            services.AddScoped<ISamlArtifactResolutionRequestGenerator, SamlArtifactResolutionRequestGenerator>();
            services.AddScoped<IIdentityProviderMetadataGenerator, IdentityProviderMetadataGenerator>();
            services.AddScoped<ISamlSloRequestGenerator, SamlSloRequestGenerator>();
            services.AddScoped<ISamlSingleLogoutResponseGenerator, SamlIdpSingleLogoutResponseGenerator>();
            services.AddScoped<ISamlArtifactResponseGenerator, SamlIdpArtifactResponseGenerator>();
            services.AddScoped<ISamlSingleSignOnResponseGenerator, SamlSingleSignOnResponseGenerator>();
            services.AddScoped<ISamlInteractionService, DefaultSamlInteractionService>();
            services.AddScoped<ISamlPersistedGrantService, SamlPersistedGrantService>();
            services.AddScoped<ISamlReturnUrlParser, SamlReturnUrlParser>();
            services.AddScoped<ISamlSignOutUrlGenerationService, SamlSignOutUrlGenerationService>();
            services.AddScoped<ISamlArtifactResolutionService, SamlIdpArtifactResolutionService>();
            services.AddScoped<ISamlArtifactIssuerResolver, SamlArtifactIssuerResolver>();
            services.AddScoped<ISamlSingleSignOnRequestValidator, SamlSingleSignOnRequestValidator>();
            services.AddScoped<ISamlSingleLogoutRequestValidator, SamlSingleLogoutRequestValidator>();
            services.AddScoped<ISamlSingleLogoutIdpResponseValidator, SamlSingleLogoutIdpResponseValidator>();
            services.AddScoped<ISamlIdpArtifactResolveRequestValidator, SamlIdpArtifactResolveRequestValidator>();
            services.AddScoped<ISamlIdpArtifactResponseValidator, SamlIdpArtifactResponseValidator>();

            // In-memory defaults a host replaces with its own durable stores; singletons, since the
            // stored messages must outlive the request that stored them.
            services.TryAddSingleton<ISamlPersistedGrantStore, SamlInMemoryPersistedGrantStore>();
            services.TryAddSingleton<ISamlArtifactStore, SamlInMemoryArtifactStore>();

            // Artifact resolution calls the service provider's SOAP endpoint through this client.
            services.AddHttpClient("saml2pSoapClient");
            services.AddMemoryCache();
            services.AddHttpContextAccessor();

            return services;
        }

        /// <summary>
        /// Registers the given service providers as the service-provider store, for development
        /// and small hosts. The type is written in full because this namespace has a ServiceProvider
        /// of its own.
        /// </summary>
        public static IServiceCollection AddInMemoryServiceProviders(this IServiceCollection services, IEnumerable<Cydetra.Saml.Models.ServiceProvider> serviceProviders)
        {
            services.AddSingleton<IServiceProviderStore>(new InMemoryServiceProviderStore(serviceProviders));
            return services;
        }
    }
}
