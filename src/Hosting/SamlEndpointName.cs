/*
 * Internal enum with four names for SAML endpoints.
 */
namespace Cydetra.Saml.Hosting;

internal enum SamlEndpointName
{
    Metadata,
    Sso,
    Slo,
    Ars
}
