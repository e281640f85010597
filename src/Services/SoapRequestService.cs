using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Generators;

namespace Cydetra.Saml.Services
{
    /// <summary>
    /// Sends a SAML message by the SOAP binding: the SOAP 1.1 envelope POSTed to the message's
    /// destination, the answer's body returned.
    /// </summary>
    public class SoapRequestService : ISoapRequestService
    {
        // The SOAPAction the SAML SOAP binding names for SAML requests.
        private const string SoapAction = "http://www.oasis-open.org/committees/security";

        private readonly ILogger<ISoapRequestService> logger;

        public SoapRequestService(ILogger<ISoapRequestService> logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Returns an empty string when the peer answers with an unsuccessful status, which the
        /// callers treat as no answer.
        /// </summary>
        public async Task<string> SendRequest(GeneratedSoapMessage request, HttpClient client)
        {
            var destination = request.Message.Destination;

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, destination)
            {
                // SOAP 1.1 is sent as text/xml.
                Content = new StringContent(request.SoapEnvelope, Encoding.UTF8, "text/xml")
            };
            httpRequest.Headers.TryAddWithoutValidation("SOAPAction", SoapAction);

            logger.LogDebug("Sending SOAP request to {destination}", destination);

            using var response = await client.SendAsync(httpRequest);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogError("SOAP request to {destination} failed with status {statusCode}", destination, (int)response.StatusCode);
                return string.Empty;
            }

            return await response.Content.ReadAsStringAsync();
        }
    }
}
