/*
 * Builds the front-channel single logout requests for a sign out started at the identity provider.
 * A stored logout message, found by its logout ID, lists the session's service providers. Each
 * provider other than the one that requested the logout is looked up, its SLO endpoint is chosen,
 * and a request is generated for it. Redirect endpoints yield a full URL with the request in the
 * query string, POST endpoints yield the bare HTML form to submit, and each result carries the
 * endpoint's origin. Providers that cannot be handled are skipped, so the list may be shorter than
 * the provider list, or empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HtmlAgilityPack;
using Microsoft.Extensions.Logging;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Generators.Models;
using Cydetra.Saml.Stores;

namespace Cydetra.Saml.Services
{
    /// <inheritdoc/>
    public class SamlSignOutUrlGenerationService : ISamlSignOutUrlGenerationService
    {
        private readonly ISamlSloRequestGenerator requestGenerator;
        private readonly ISamlIdentityServerLogoutMessageStore logoutMessageStore;
        private readonly IServiceProviderStore serviceProviderStore;
        private readonly ISamlEndpointService endpointService;
        private readonly ISamlPathConfiguration pathConfiguration;
        private readonly ILogger<ISamlSignOutUrlGenerationService> logger;

        /// <summary>
        /// Initializes a new instance of the SamlSignOutUrlGenerationService class.
        /// </summary>
        /// <param name="requestGenerator">Service for generating <see cref="SamlRequest"/> messages</param>
        /// <param name="logoutMessageStore">Stores saml logout data</param>
        /// <param name="serviceProviderStore">Finds service providers</param>
        /// <param name="endpointService">Gets from a list of endpoints</param>
        /// <param name="pathConfiguration">Configuration for saml paths</param>
        /// <param name="logger">The logger</param>
        public SamlSignOutUrlGenerationService(
            ISamlSloRequestGenerator requestGenerator,
            ISamlIdentityServerLogoutMessageStore logoutMessageStore,
            IServiceProviderStore serviceProviderStore,
            ISamlEndpointService endpointService,
            ISamlPathConfiguration pathConfiguration,
            ILogger<ISamlSignOutUrlGenerationService> logger)
        {
            this.requestGenerator = requestGenerator ?? throw new ArgumentNullException(nameof(requestGenerator));
            this.logoutMessageStore = logoutMessageStore ?? throw new ArgumentNullException(nameof(logoutMessageStore));
            this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException(nameof(serviceProviderStore));
            this.endpointService = endpointService ?? throw new ArgumentNullException(nameof(endpointService));
            this.pathConfiguration = pathConfiguration ?? throw new ArgumentNullException(nameof(pathConfiguration));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc/>
        public async Task<IList<SingleSignOutRequest>> GenerateSloUrls(string logoutId)
        {
            // An unknown logout ID, or a message without provider IDs, gives an empty list rather
            // than null.
            var message = await logoutMessageStore.Get(logoutId);
            if (message?.ServiceProviderIds == null)
            {
                return new List<SingleSignOutRequest>();
            }

            var urls = new List<SingleSignOutRequest>();

            // The requesting provider is excluded. Example: providers A, B and C with B requesting
            // leaves A and C, which are processed in that order.
            var idpInitiatedSloList = message.ServiceProviderIds.Where(x => x != message.RequestingServiceProviderId).ToList();
            foreach (var serviceProviderId in idpInitiatedSloList)
            {
                // Providers are handled one at a time. An ID not found in the store is skipped
                // without a log entry.
                var serviceProvider = await serviceProviderStore.FindServiceProviderByEntityId(serviceProviderId);

                if (serviceProvider != null)
                {
                    // If the chosen endpoint's binding is neither Redirect nor POST, no branch
                    // below runs and nothing is added for that provider.
                    var endpoint = endpointService.GetSloEndpoint(serviceProvider.SingleLogoutServices);
                    if (endpoint == null)
                    {
                        logger.LogWarning("Cannot generate SLO request for service provider '" + serviceProviderId + "'. Unable to find SLO endpoint with Redirect or POST binding");
                    }
                    else if (endpoint.Binding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect")
                    {
                        var redirectRequest = await requestGenerator.CreateRedirectBindingRequest(new SamlSloRequestData
                        {
                            Issuer = new EntityId(pathConfiguration.IssuerUri),
                            Destination = new Uri(endpoint.Location),
                            Subject = message.SubjectId
                        });
                        urls.Add(new SingleSignOutRequest("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", endpoint.Location.RemoveTrailingSlash() + "?" + redirectRequest.QueryString, endpoint.Location.GetOrigin()));
                    }
                    else if (endpoint.Binding == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST")
                    {
                        var postRequest = await requestGenerator.CreatePostBindingRequest(new SamlSloRequestData
                        {
                            Issuer = new EntityId(pathConfiguration.IssuerUri),
                            Destination = new Uri(endpoint.Location),
                            Subject = message.SubjectId
                        });

                        // The generated page is parsed so that only its form is returned, not the
                        // whole document.
                        var document = new HtmlDocument();
                        document.LoadHtml(postRequest.FormPostHtml);
                        // Only the first form found inside the body is used.
                        var node = document.DocumentNode.SelectNodes("//body//form").FirstOrDefault();

                        if (node != null)
                        {
                            // Newlines are stripped so the form markup comes back as a single
                            // line.
                            urls.Add(new SingleSignOutRequest("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", node.OuterHtml.Replace(Environment.NewLine, ""), endpoint.Location.GetOrigin()));
                        }
                        else
                        {
                            // When no form is found, the provider is skipped and a warning is
                            // logged.
                            logger.LogWarning("Unable to generate form post html for service provider '" + serviceProviderId + "'.");
                        }
                    }
                }
            }

            // The results keep the order of the filtered provider list.
            return urls;
        }
    }
}
