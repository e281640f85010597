/*
 * Contract for building a SAML2 subject from a subject id, its claims and name ID formats;
 * requestedFormat defaults to null.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens.Saml2;

namespace Cydetra.Saml.Generators;

public interface ISamlNameIdGenerator
{
    Task<Saml2Subject> GenerateNameId(
        string subjectId,
        IList<Claim> userClaims,
        string defaultFormat,
        string requestedFormat = null);
}
