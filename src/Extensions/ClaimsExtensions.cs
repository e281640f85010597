/*
 * Removes duplicate claims from a sequence using a custom equality comparer. The comparer's
 * Options start with both flags false. Claims therefore count as equal when their type matches
 * ignoring case and their value, value type and issuer match exactly. The hash code lowercases the
 * type so it stays consistent with that comparison.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace Cydetra.Saml.Extensions
{
    internal static class ClaimsExtensions
    {
        public static IEnumerable<Claim> GetDistinctClaims(this IEnumerable<Claim> claims)
        {
            // Returns null for a null sequence. Otherwise Distinct runs lazily and keeps the first
            // claim of each equal group, in order. Example: "Role"/"admin" and "role"/"admin" from
            // one issuer collapse to one claim, but "role"/"Admin" stays separate.
            return claims?.Distinct(new ClaimComparer());
        }

        private class ClaimComparer : EqualityComparer<Claim>
        {
            private readonly Options options = new Options();

            public override bool Equals(Claim x, Claim y)
            {
                if (x == null && y == null) return true;
                if (x == null && y != null) return false;
                if (x != null && y == null) return false;

                var compareCase = System.StringComparison.Ordinal;
                if (options.IgnoreValueCase)
                {
                    compareCase = System.StringComparison.OrdinalIgnoreCase;
                }

                var claimsAreEqual =
                    string.Equals(x.Type, y.Type, System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Value, y.Value, compareCase) &&
                    string.Equals(x.ValueType, y.ValueType, System.StringComparison.Ordinal);

                if (this.options.IgnoreIssuer)
                {
                    return claimsAreEqual;
                }

                return claimsAreEqual && string.Equals(x.Issuer, y.Issuer, compareCase);
            }

            public override int GetHashCode(Claim claim)
            {
                if (claim == null) return 0;

                // Type is hashed lowercased to agree with the case-insensitive type comparison in
                // Equals; a null Type falls back to the ValueType hash, then to zero.
                int claimTypeHash = claim.Type?.ToLowerInvariant().GetHashCode()
                                    ?? claim.ValueType?.GetHashCode()
                                    ?? 0;

                var claimValueHash = 0;
                var claimIssuerHash = 0;

                if (options.IgnoreValueCase)
                {
                    claimValueHash = claim.Value?.ToLowerInvariant().GetHashCode() ?? 0;
                    claimIssuerHash = claim.Issuer?.ToLowerInvariant().GetHashCode() ?? 0;
                }
                else
                {
                    claimValueHash = claim.Value?.GetHashCode() ?? 0;
                    claimIssuerHash = claim.Issuer?.GetHashCode() ?? 0;
                }

                // The parts are combined with XOR; with IgnoreIssuer off, the issuer joins the
                // hash, matching Equals.
                if (this.options.IgnoreIssuer)
                {
                    return claimTypeHash ^ claimValueHash;
                }

                return claimTypeHash ^ claimValueHash ^ claimIssuerHash;
            }

            public class Options
            {
                public bool IgnoreIssuer { get; set; }

                public bool IgnoreValueCase { get; set; }

            }
        }
    }
}
