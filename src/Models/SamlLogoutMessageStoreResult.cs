using System;

namespace Cydetra.Saml.Models
{
    /// <summary>
    /// For storing the result of storing a logout message.
    /// </summary>
    public class SamlLogoutMessageStoreResult
    {
        /// <summary>
        /// The log out id.
        /// </summary>
        public string LogoutId { get; private set; }

        /// <summary>
        /// Whether there is an error.
        /// </summary>
        public bool IsError => !string.IsNullOrWhiteSpace(ErrorMessage);

        /// <summary>
        /// The error message.
        ///  </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// The error description.
        ///  </summary>
        public string ErrorDescription { get; private set; }

        /// <summary>
        /// Returns a success result
        /// </summary>
        public static SamlLogoutMessageStoreResult Success(string logoutId)
        {
            // The logout id is not checked, so a success result may carry a null or empty id.
            return new SamlLogoutMessageStoreResult
            {
                LogoutId = logoutId
            };
        }

        /// <summary>
        /// Returns an error result
        /// </summary>
        public static SamlLogoutMessageStoreResult Error(string message, string description = null)
        {
            // A blank message would make IsError false, so it is rejected to keep the result
            // detectable as an error.
            if (string.IsNullOrWhiteSpace(message))
            {
                throw new ArgumentNullException(nameof(message));
            }

            return new SamlLogoutMessageStoreResult
            {
                ErrorMessage = message,
                ErrorDescription = description
            };
        }
    }
}
