/*
 * Result of the login-interaction check: None means proceed, Login means show a login page, and
 * Error carries a message. The setters are private, so the three factory methods are the only way
 * to build one.
 */
using System;

namespace Cydetra.Saml.Generators
{
    public class SamlInteractionResponse
    {
        public bool IsLogin { get; private set; }
        
        /// <summary>
        /// Error rejects a blank message, so every Error result reports IsError as true, and None
        /// and Login never do.
        /// </summary>
        public bool IsError => !string.IsNullOrWhiteSpace(ErrorMessage);
        public string ErrorMessage { get; private set; }
        public string ErrorDescription { get; private set; }

        public static SamlInteractionResponse None()
        {
            return new SamlInteractionResponse();
        }

        public static SamlInteractionResponse Login()
        {
            return new SamlInteractionResponse { IsLogin = true };
        }

        public static SamlInteractionResponse Error(string message, string description = null)
        {
            if (string.IsNullOrWhiteSpace(message)) throw new ArgumentNullException(nameof(message));

            return new SamlInteractionResponse { ErrorMessage = message, ErrorDescription = description };
        }
    }
}
