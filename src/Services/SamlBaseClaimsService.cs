using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Services;

/// <summary>
/// Claims service that provides a base implementation for projects that already have an existing UserProfileService 
/// that implements two methods for returning user claims based upon a given Subject, and mapping claims.
/// The inheriting class should implement GetIssuedClaims using their own implementation of these existing methods.
/// This avoids breaking backward compatibility with existing code that is still reliant on IProfileService itself.
/// Inspired by IProfileService of IdentityServer
/// </summary>
public abstract class SamlBaseClaimsService(ILogger<ISamlClaimsService> logger)
    : ISamlClaimsService
{ 
    private readonly ILogger<ISamlClaimsService> logger = logger ?? throw new ArgumentNullException(nameof(logger));

    protected abstract Task<IList<Claim>> GetIssuedClaims(ClaimsPrincipal subject, SamlClient client);

    /// <inheritdoc />
    public async Task<IList<Claim>> GetUserClaims(ClaimsPrincipal subject, SamlClient client)
    {
        if (subject == null)
        {
            throw new ArgumentNullException(nameof(subject));
        }
        if (client == null)
        {
            throw new ArgumentNullException(nameof(client));
        }
        var issuedClaims = await GetIssuedClaims(subject, client);
        // Duplicate claims from the derived class are removed before returning.
        return issuedClaims.GetDistinctClaims().ToList(); // Distinct list

    }
    /// <inheritdoc />
    public IEnumerable<Claim> MapToSamlClaims(IDictionary<string, string> claimsMapping, IEnumerable<Claim> claims)
    {
        if (claimsMapping == null)
        {
            throw new ArgumentNullException(nameof(claimsMapping));
        }
        if (claims == null)
        {
            throw new ArgumentNullException(nameof(claims));
        }
        var samlClaims = new List<Claim>();
        foreach (var claim in claims)
        {
            if (claimsMapping.ContainsKey(claim.Type))
            {
                // Supports a 1-to-1 mapping between the issued claim type and the outbound SAML claim type
                var samlClaimType = claimsMapping[claim.Type];
                samlClaims.Add(new Claim(samlClaimType, claim.Value));
            }
            else
            {
                // Write to the log. Don't want to throw an exception here - not all claims issued must be
                // mapped to a SAML claim type
                logger.LogInformation("No explicit claim type mapping for {ClaimType} configured. Skipping.", claim.Type);
            }
        }
        return samlClaims;
    }
}
