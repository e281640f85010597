/*
 * Turns a local return URL that points at the SSO login path back into the SAML request that
 * started the login. The URL must be local and must end in "sso/login" once its query is ignored.
 * Its query string is then parsed, the request ID is read from the parameter named in the options,
 * and the stored request is loaded through the persisted grant service. Any failed step gives
 * null.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Services
{
    /// <inheritdoc />
    public class SamlReturnUrlParser : ISamlReturnUrlParser
    {
        private readonly ISamlPersistedGrantService persistedGrantService;
        private readonly ISamlNameValueCollectionConverter nameValueCollectionConverter;
        private readonly SamlIdpOptions options;
        private readonly ILogger<ISamlReturnUrlParser> logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="SamlReturnUrlParser"/> class.
        /// </summary>
        /// <param name="persistedGrantService">Persisted grant service.</param>
        /// <param name="nameValueCollectionConverter">Converts dictionary to <see cref="NameValueCollection"/>.</param>
        /// <param name="options">The saml identity provider options.</param>
        /// <param name="logger">The logger.</param>
        public SamlReturnUrlParser(
            ISamlPersistedGrantService persistedGrantService,
            ISamlNameValueCollectionConverter nameValueCollectionConverter,
            SamlIdpOptions options,
            ILogger<ISamlReturnUrlParser> logger)
        {
            this.persistedGrantService = persistedGrantService ?? throw new ArgumentNullException(nameof(persistedGrantService));
            this.nameValueCollectionConverter = nameValueCollectionConverter ?? throw new ArgumentNullException(nameof(nameValueCollectionConverter));
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<ValidatedSamlMessage> ParseIntoValidatedRequest(string returnUrl)
        {
            if (IsValidReturnUrl(returnUrl))
            {
                var queryStrings = ReadQueryStringAsNameValueCollection(returnUrl);
                // SingleOrDefault gives null when the parameter is absent, but it throws if the
                // parameter appears more than once in the query.
                var requestId = queryStrings?.GetValues(options.UserInteraction.RequestIdParameter)?.SingleOrDefault();
                if (requestId != null)
                {
                    // The result is also null when the ID matches no stored request grant.
                    return await persistedGrantService.GetRequest(requestId);
                }
            }

            logger.LogTrace("No ValidatedSamlMessage being returned");
            return null;
        }

        /// <inheritdoc />
        public bool IsValidReturnUrl(string returnUrl)
        {
            // A null or non-local URL is rejected before any trimming happens.
            if (returnUrl != null && returnUrl.IsLocalUrl())
            {
                // get rid of query string
                var index = returnUrl.IndexOf('?');
                if (index >= 0)
                {
                    returnUrl = returnUrl.Substring(0, index);
                }

                // The ordinal match is case-sensitive and checks only the end of the path.
                // "/saml/sso/login?x=1" passes, while "/saml/SSO/Login" and "/saml/sso/login/" do
                // not.
                if (returnUrl.EndsWith("sso/login", StringComparison.Ordinal))
                {
                    logger.LogTrace("returnUrl is valid");
                    return true;
                }
            }

            logger.LogTrace("returnUrl is not valid");
            return false;
        }

        internal virtual NameValueCollection ReadQueryStringAsNameValueCollection(string url)
        {
            if (url != null)
            {
                // Everything after the first '?' is treated as the query; a URL without '?' is
                // parsed as a whole.
                var idx = url.IndexOf('?');
                if (idx >= 0)
                {
                    url = url.Substring(idx + 1);
                }

                // ParseNullableQuery returns null for an empty query, which falls through to an
                // empty collection, so callers never get null.
                var result = QueryHelpers.ParseNullableQuery(url);
                if (result != null)
                {
                    return nameValueCollectionConverter.Convert(result);
                }
            }

            return new NameValueCollection();
        }
    }
}
