using System;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// The Status of a SAML response: its top-level status code and optional message.
    /// </summary>
    public class SamlResponseStatus
    {
        internal const string Success = "urn:oasis:names:tc:SAML:2.0:status:Success";

        public SamlResponseStatus(string statusCode)
        {
            this.StatusCode = statusCode ?? throw new ArgumentNullException(nameof(statusCode));
        }

        public string StatusCode { get; }

        public string StatusMessage { get; set; }

        public bool IsSuccess => this.StatusCode == Success;
    }
}
