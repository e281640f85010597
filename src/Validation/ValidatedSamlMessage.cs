using System.Collections.Specialized;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Validation
{
    /// <summary>
    /// A received SAML message and what validation learnt about it. The validators fill it in step
    /// by step, so a message from a failed validation may be only partly filled.
    /// </summary>
    public class ValidatedSamlMessage
    {
        /// <summary>
        /// The parsed message; for the artifact binding, the message the ArtifactResponse carried.
        /// </summary>
        public SamlMessage Message { get; set; }

        public SamlClient Client { get; set; }

        public ServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// The signed-in user, or null when there is no session.
        /// </summary>
        public ClaimsPrincipal Subject { get; set; }

        public string RelayState { get; set; }

        /// <summary>
        /// URN of the binding the message arrived by.
        /// </summary>
        public string BindingType { get; set; }

        /// <summary>
        /// The query or form parameters as received.
        /// </summary>
        public NameValueCollection Raw { get; set; }

        /// <summary>
        /// The request URL as received; the redirect binding signature is checked over its query.
        /// </summary>
        public string RawUrl { get; set; }

        public string EntityId { get; set; }

        /// <summary>
        /// The service provider endpoint the answer goes to.
        /// </summary>
        public Service ResponseDestination { get; set; }

        /// <summary>
        /// The subject the service provider named in its request, whose NameID format the answer
        /// should keep.
        /// </summary>
        public Saml2Subject RequestedSubject { get; set; }

        /// <summary>
        /// The message as received: still encoded for the redirect and POST bindings.
        /// </summary>
        public string RawSamlMessage { get; set; }

        /// <summary>
        /// The message XML after the binding's encoding has been undone.
        /// </summary>
        public string DecodedRawSamlMessage { get; set; }

        /// <summary>
        /// Root URL of this identity provider, against which the Destination is checked.
        /// </summary>
        public string RootUrl { get; set; }

        /// <summary>
        /// Signature of a redirect binding message, base64 encoded.
        /// </summary>
        public string Signature { get; set; }
    }
}
