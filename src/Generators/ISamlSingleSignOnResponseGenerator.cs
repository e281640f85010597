namespace Cydetra.Saml.Generators;

/// <summary>
/// Answers an authentication request with a SAML Response holding the user's assertion.
/// </summary>
public interface ISamlSingleSignOnResponseGenerator : ISamlResponseGenerator
{
}
