/*
 * Extends the base factory and redeclares its authentication request context method with new,
 * which hides the inherited member.
 */
using System.Threading.Tasks;

namespace Cydetra.Saml.Validation;

public interface ISamlIdpMessageValidationContextFactory : ISamlMessageValidationContextFactory
{
    new Task<SamlMessageValidationContext> CreateAuthenticationRequestValidationContext();
}
