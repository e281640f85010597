namespace Cydetra.Saml.Generators;

/// <summary>
/// Answers a logout request with a LogoutResponse.
/// </summary>
public interface ISamlSingleLogoutResponseGenerator : ISamlResponseGenerator
{
}
