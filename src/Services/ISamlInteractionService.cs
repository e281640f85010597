/*
 * Contract for looking up SAML sign-in and logout contexts and for driving IdP-initiated SSO and
 * iterative SLO. Sign-in lookups use a return URL, and logout lookups use a logout id.
 * IdP-initiated SSO takes two steps. First, a CreateIdpInitiatedSsoResponse overload builds a
 * GeneratedMessage for a service provider id. Then ExecuteIdpInitiatedSso takes that message
 * together with the HttpContext.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Models;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Services;

public interface ISamlInteractionService
{
    Task<ValidatedSamlMessage> GetRequestContext(string returnUrl);
    Task<ValidatedSamlMessage> GetLogoutContext(string logoutId);
    Task<string> GetLogoutCompletionUrl(string logoutId);
    Task<string> GetSamlSignOutFrameUrl(string logoutId, ISamlLogoutRequest request);
    Task<IEnumerable<ServiceProvider>> GetIdpInitiatedSsoCompatibleServiceProviders();
    Task<GeneratedMessage> CreateIdpInitiatedSsoResponse(string serviceProviderId);
    Task<GeneratedMessage> CreateIdpInitiatedSsoResponse(string serviceProviderId, string relayState);
    /// <summary>
    /// This overload also takes the assertion consumer service URL and protocol binding, while
    /// relayState may be left out and defaults to null.
    /// </summary>
    Task<GeneratedMessage> CreateIdpInitiatedSsoResponse(string serviceProviderId, 
        System.Uri assertionConsumerServiceUrl, string protocolBinding, string relayState = null);
    Task ExecuteIdpInitiatedSso(HttpContext context, GeneratedMessage response);
    /// <summary>
    /// Executes iterative SLO for the specified logout ID and completion URL
    /// </summary>
    Task ExecuteIterativeSlo(HttpContext context, string logoutId, string completionUrl);
}
