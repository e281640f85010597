using System;
using Cydetra.Saml.Generators;

namespace Cydetra.Saml.Services.Models
{
    /// <summary>
    /// Result of iterative single logout
    /// </summary>
    public class SamlIterativeSloResult
    {
        /// <summary>
        /// A result indicating there is another request.
        /// </summary>
        public static SamlIterativeSloResult NextRequest(GeneratedMessage request)
        {
            // A next-step result must carry a request; use Complete when no further providers
            // remain.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            return new SamlIterativeSloResult
            {
                NextSloRequest = request
            };
        }

        /// <summary>
        /// A result indicating that single logout is complete.
        /// </summary>
        /// <param name="completionUrl">The URL to continue with</param>
        public static SamlIterativeSloResult Complete(string completionUrl)
        {
            // The completion URL is not checked, so a completed result may carry a null URL.
            return new SamlIterativeSloResult
            {
                IsSloComplete = true,
                CompletionUrl = completionUrl
            };
        }

        /// <summary>
        /// A result indicating there is an error.
        /// </summary>
        /// <param name="errorMessage">The error message</param>
        public static SamlIterativeSloResult Error(string errorMessage)
        {
            // A blank message would make IsError false, so it is rejected to keep every Error
            // result detectable.
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                throw new ArgumentNullException(nameof(errorMessage));
            }

            return new SamlIterativeSloResult
            {
                ErrorMessage = errorMessage
            };
        }

        /// <summary>
        /// The next SloRequest to execute, or null if one does not exist.
        /// </summary>
        public GeneratedMessage NextSloRequest { get;  private set; }

        /// <summary>
        /// Indicator of whether the single logout process is complete.
        /// </summary>
        public bool IsSloComplete { get; private set; }

        /// <summary>
        /// The final post logout redirect URL to continue with.
        /// </summary>
        public string CompletionUrl { get; private set; }

        /// <summary>
        /// Whether there is an error.
        ///  </summary>
        public bool IsError => !string.IsNullOrWhiteSpace(ErrorMessage);

        /// <summary>
        /// Any error message.
        ///  </summary>
        public string ErrorMessage { get; private set; }
    }
}
