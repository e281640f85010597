using System.Security.Claims;

namespace Cydetra.Saml.Extensions
{
    internal static class PrincipalExtensions
    {
        /// <summary>
        /// The subject ID from the "sub" claim, or from the name identifier claim when there is no
        /// "sub"; null when the principal has neither.
        /// </summary>
        public static string GetSubjectId(this ClaimsPrincipal principal)
        {
            return principal.FindFirst("sub")?.Value ?? principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        }

        /// <summary>
        /// A null principal counts as not authenticated.
        /// </summary>
        public static bool IsAuthenticated(this ClaimsPrincipal principal)
        {
            return principal?.Identity?.IsAuthenticated == true;
        }
    }
}
