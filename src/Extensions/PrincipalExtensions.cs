using System.Security.Claims;
using System.Security.Principal;

namespace Cydetra.Saml.Extensions
{
    internal static class PrincipalExtensions
    {
        /// <summary>
        /// The subject ID from the "sub" claim, or from the name identifier claim when there is no
        /// "sub"; null when the principal has neither.
        /// </summary>
        public static string GetSubjectId(this IPrincipal principal)
        {
            var claimsPrincipal = principal as ClaimsPrincipal;
            if (claimsPrincipal == null && principal?.Identity is ClaimsIdentity identity)
            {
                claimsPrincipal = new ClaimsPrincipal(identity);
            }

            return claimsPrincipal?.FindFirst("sub")?.Value
                   ?? claimsPrincipal?.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        }

        /// <summary>
        /// A null principal counts as not authenticated.
        /// </summary>
        public static bool IsAuthenticated(this IPrincipal principal)
        {
            return principal?.Identity?.IsAuthenticated == true;
        }
    }
}
