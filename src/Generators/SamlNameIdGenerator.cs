/*
 * Produces the SAML subject NameID for a user. GenerateNameId picks a format with
 * GetResponseFormat. The email format uses the user's email claim. Unspecified, transient and
 * persistent use the subject id. Any other format falls back to the default format with the
 * subject id. A missing email claim also falls back to the default, or throws when the default is
 * email as well.
 */
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.Saml.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Cydetra.Saml.Generators
{
    public class SamlNameIdGenerator : ISamlNameIdGenerator
    {
        private readonly ILogger<ISamlNameIdGenerator> logger;

        public SamlNameIdGenerator(ILogger<ISamlNameIdGenerator> logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        
        public virtual Task<Saml2Subject> GenerateNameId(string subjectId, IList<Claim> userClaims, string defaultFormat, string requestedFormat = null)
        {
            if (string.IsNullOrWhiteSpace(subjectId)) throw new ArgumentNullException(nameof(subjectId));
            if (string.IsNullOrWhiteSpace(defaultFormat)) throw new ArgumentNullException(nameof(defaultFormat));
            if (userClaims == null) throw new ArgumentNullException(nameof(userClaims));

            // A requested format wins unless it is blank or unspecified. For example, a null
            // request with a persistent default yields persistent, and an unspecified request with
            // a transient default yields transient.
            var nameIdFormat = GetResponseFormat(requestedFormat, defaultFormat);

            switch (nameIdFormat)
            {
                case "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress":

                    // A claim typed "email" is preferred; ClaimTypes.Email is consulted only when
                    // the first lookup yields no value.
                    var emailAddress = userClaims.FirstOrDefault(x => x.Type == "email")?.Value
                        ?? userClaims.FirstOrDefault(x => x.Type == ClaimTypes.Email)?.Value;

                    // Example: with email requested, a transient default and no email claim, the
                    // result is the subject id in the transient format, plus a warning.
                    if (string.IsNullOrWhiteSpace(emailAddress))
                    {
                        //both requested and default format are email but we don't have an email claim
                        if (defaultFormat == "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress")
                        {
                            throw new SamlMessageGeneratorException("Both requested and default NameID formats are email but the user doesn't have an email claim");
                        }

                        logger.LogWarning($"Missing required user claim for the requested format '{requestedFormat}'. Defaulting to '{defaultFormat}'.");
                        return Task.FromResult(new Saml2Subject(new Saml2NameIdentifier(subjectId, new Uri(defaultFormat))));
                    }

                    return Task.FromResult(new Saml2Subject(new Saml2NameIdentifier(emailAddress, new Uri(nameIdFormat))));

                case "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified":
                case "urn:oasis:names:tc:SAML:2.0:nameid-format:transient":
                case "urn:oasis:names:tc:SAML:2.0:nameid-format:persistent":
                    return Task.FromResult(new Saml2Subject(new Saml2NameIdentifier(subjectId, new Uri(nameIdFormat))));
                default:
                    // Reached for any format outside the four known ones, such as an unrecognised
                    // URN requested by the caller; the default format is then used as it is.
                    logger.LogWarning($"Invalid requested format '{requestedFormat}'. Defaulting to '{defaultFormat}'.");
                    return Task.FromResult(new Saml2Subject(new Saml2NameIdentifier(subjectId, new Uri(defaultFormat))));

            }
        }

        protected string GetResponseFormat(string requestedFormat, string defaultFormat)
        {
            // Blank requests and the unspecified format both defer to defaultFormat, which may
            // itself be unspecified.
            if (string.IsNullOrWhiteSpace(requestedFormat) == false && requestedFormat != "urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified")
            {
                return requestedFormat;
            }

            logger.LogWarning($"Invalid requested format '{requestedFormat}'. Defaulting to '{defaultFormat}'.");
            return defaultFormat;
        }
    }
}
