/*
 * Serves the SAML artifact resolution back channel. It accepts a SOAP POST and checks the method,
 * media type and body, then hands the raw XML and the root URL to the artifact resolve validator.
 * On success it asks the response generator for a SOAP binding response built with the issuer URI.
 * Every failure goes through HandleErrorResult, which logs the details and returns a back-channel
 * result whose message has only the Error field set. Descriptions and exception text reach the log
 * but not the response.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Endpoints.Results;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Logging;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Endpoints;

#pragma warning disable CA1031

internal class SamlArtifactResolutionEndpoint : ISamlEndpointHandler
{
    private readonly ISamlIdpArtifactResolveRequestValidator artifactResolveRequestValidator;
    private readonly ISamlArtifactResponseGenerator artifactResponseGenerator;
    private readonly ISamlPathConfiguration pathConfiguration;
    private readonly ILogger<SamlArtifactResolutionEndpoint> logger;

    /// <summary>
    /// Each dependency is required, so a null argument throws ArgumentNullException here rather
    /// than failing on the first request.
    /// </summary>
    public SamlArtifactResolutionEndpoint(
        ISamlIdpArtifactResolveRequestValidator artifactResolveRequestValidator,
        ISamlArtifactResponseGenerator artifactResponseGenerator,
        ISamlPathConfiguration pathConfiguration,
        ILogger<SamlArtifactResolutionEndpoint> logger)
    {
        this.artifactResolveRequestValidator = artifactResolveRequestValidator ?? throw new ArgumentNullException(nameof(artifactResolveRequestValidator));
        this.artifactResponseGenerator = artifactResponseGenerator ?? throw new ArgumentNullException(nameof(artifactResponseGenerator));
        this.pathConfiguration = pathConfiguration ?? throw new ArgumentNullException(nameof(pathConfiguration));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ISamlEndpointResult> Process(HttpContext context)
    {
        logger.LogDebug("Received request at SAML ARS endpoint");

        // The comparison ignores case, so "post" also passes. Any other method gets 400 with
        // invalid_request, not 405.
        if (!string.Equals(context.Request.Method, HttpMethods.Post, StringComparison.OrdinalIgnoreCase))
        {
            return HandleBadResult($"Request received with invalid HTTP method '{context.Request.Method}'");
        }

        // This is a substring test, so "text/xml; charset=utf-8" passes. A missing Content-Type
        // makes the null-conditional yield null, which is not true, so the request is rejected.
        if (context.Request.ContentType?.Contains("text/xml", StringComparison.OrdinalIgnoreCase) != true)
        {
            return HandleBadResult("Request received with invalid media type");
        }

        if (!context.Request.Body.CanRead)
        {
            return HandleBadResult("Request received with unreadable body");
        }

        string soapXml;
        // Disposing the reader also disposes the request body stream. The whole body is read into
        // memory before validation.
        using (StreamReader reader = new StreamReader(context.Request.Body))
        {
            soapXml = await reader.ReadToEndAsync();
        }

        // A body of only whitespace counts as empty and is rejected before the validator runs.
        if (string.IsNullOrWhiteSpace(soapXml))
        {
            return HandleBadResult("Empty request received");
        }

        // The returned result carries the ValidatedMessage that both the error log and the
        // response generator use.
        SamlValidationResult validationResult = await artifactResolveRequestValidator.Validate(soapXml, pathConfiguration.RootUrl);

        if (validationResult.IsError)
        {
            // The log joins error and description with ". ", so an error "invalid_request" with
            // the description "Bad signature" logs as "invalid_request. Bad signature". The
            // response carries only the error code.
            return HandleErrorResult(
                HttpStatusCode.BadRequest,
                validationResult.Error,
                validationResult.Error + ". " + validationResult.ErrorDescription,
                validationResult.ValidatedMessage);
        }

        try
        {
            GeneratedSoapMessage response = await artifactResponseGenerator.CreateSoapBindingResponse(validationResult.ValidatedMessage, pathConfiguration.IssuerUri);
            return new SamlBackChannelResult(HttpStatusCode.OK, response);
        }
        catch (Exception ex)
        {
            // Any exception thrown during generation becomes a 500 with server_error. The full
            // exception text goes only to the log.
            return HandleErrorResult(HttpStatusCode.InternalServerError, "server_error", $"Unexpected error\n{ex}", validationResult.ValidatedMessage);
        }
    }

    /// <summary>
    /// Handles failures found before validation, so there is no validated message to log. The
    /// result is always 400 with invalid_request.
    /// </summary>
    private ISamlEndpointResult HandleBadResult(string logMessage)
    {
        return HandleErrorResult(HttpStatusCode.BadRequest, "invalid_request", logMessage);
    }

    private ISamlEndpointResult HandleErrorResult(
        HttpStatusCode statusCode,
        string error,
        string logMessage,
        ValidatedSamlMessage request = null)
    {
        // The log message is always written. A second entry with the message details is added only
        // when validation produced a request.
        logger.LogError(logMessage);
        if (request is not null)
        {
            logger.LogError($"{error}\n{new ValidatedSamlMessageLog(request)}");
        }

        return new SamlBackChannelResult(
            statusCode,
            new GeneratedSoapMessage { Error = error });
    }
}
