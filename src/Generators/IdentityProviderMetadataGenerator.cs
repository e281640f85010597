/*
 * Builds the identity provider's SAML metadata. GenerateMetadata checks its arguments and requires
 * a signing certificate from the store. It turns the store's validation keys into signing key
 * descriptors. The base generator then builds the entity descriptor, and one IdP role descriptor
 * is appended to it. GetIdpDescriptor fills that role with fixed NameID formats, the SAML 2.0
 * protocol, and sign-on, logout and artifact resolution endpoints built from the root URL and the
 * SamlEndpoint option. Both helpers are internal virtual, so subclasses can reshape the role or
 * its key list.
 */
using Microsoft.IdentityModel.Tokens;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Exceptions;
using Cydetra.Saml.Models;
using Cydetra.Saml.Stores;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Cydetra.Saml.Generators
{
    public class IdentityProviderMetadataGenerator : BaseMetadataGenerator, IIdentityProviderMetadataGenerator
    {
        private readonly SamlIdpOptions idpOptions;
        private readonly ISamlSigningCertificateStore signingCertificateStore;

        public IdentityProviderMetadataGenerator(SamlIdpOptions idpOptions, ISamlSigningCertificateStore signingCertificateStore)
        {
            this.idpOptions = idpOptions ?? throw new ArgumentNullException(nameof(idpOptions));
            this.signingCertificateStore = signingCertificateStore ?? throw new ArgumentNullException(nameof(signingCertificateStore));
        }

        public async Task<SamlEntityDescriptor> GenerateMetadata(string rootUrl, string issuerUri)
        {
            if (String.IsNullOrWhiteSpace(rootUrl)) throw new ArgumentException("Value cannot be null or whitespace.", nameof(rootUrl));
            if (String.IsNullOrWhiteSpace(issuerUri)) throw new ArgumentException("Value cannot be null or whitespace.", nameof(issuerUri));

            // The certificate is fetched and checked before anything is built, so a missing
            // certificate ends generation with SigningKeyException and no descriptor is produced.
            var cert = await signingCertificateStore.GetSigningCertificate();
            if (cert == null)
            {
                throw new SigningKeyException("Missing signing certificate");
            }

            var validationKeys = await signingCertificateStore.GetValidationKeys();

            // A null key list from the store stays null here and becomes an empty list in
            // GetSigningKeyDescriptors, so the IdP role then lists no keys.
            var signingKeys = validationKeys?.Select(x => x.Key).ToList();

            var entityDescriptor = base.GenerateEntityDescriptor(issuerUri, cert, idpOptions?.Metadata);

            entityDescriptor.RoleDescriptors.Add(GetIdpDescriptor(rootUrl, signingKeys));

            return entityDescriptor;
        }

        internal virtual IdentityProviderSingleSignOnDescriptor GetIdpDescriptor(string rootUrl, IEnumerable<SecurityKey> validationKeys)
        {
            var idp = new IdentityProviderSingleSignOnDescriptor();

            // The flag is written only when the option is enabled, so a disabled option leaves the
            // descriptor's own default in place.
            if (idpOptions.WantAuthenticationRequestsSigned)
            {
                idp.WantAuthenticationRequestsSigned = true;
            }

            foreach (var key in GetSigningKeyDescriptors(validationKeys))
            {
                idp.Keys.Add(key);
            }

            idp.NameIdentifierFormats.Add(new Uri("urn:oasis:names:tc:SAML:1.1:nameid-format:unspecified"));
            idp.NameIdentifierFormats.Add(new Uri("urn:oasis:names:tc:SAML:2.0:nameid-format:transient"));
            idp.NameIdentifierFormats.Add(new Uri("urn:oasis:names:tc:SAML:2.0:nameid-format:persistent"));
            idp.NameIdentifierFormats.Add(new Uri("urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress"));

            idp.ProtocolsSupported.Add(new Uri("urn:oasis:names:tc:SAML:2.0:protocol"));

            // Each endpoint URL joins rootUrl, the SamlEndpoint option and an action segment with
            // slashes. With SamlEndpoint "saml", sign-on ends in /saml/sso, logout in /saml/slo
            // and artifact resolution in /saml/ars. Sign-on and logout are each offered on the
            // Redirect, POST and Artifact bindings at one shared address.
            idp.SingleSignOnServices.Add(new ProtocolEndpoint(new Uri("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect"), new Uri($"{rootUrl}/{idpOptions.SamlEndpoint}/sso")));
            idp.SingleSignOnServices.Add(new ProtocolEndpoint(new Uri("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"), new Uri($"{rootUrl}/{idpOptions.SamlEndpoint}/sso")));
            idp.SingleSignOnServices.Add(new ProtocolEndpoint(new Uri("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact"), new Uri($"{rootUrl}/{idpOptions.SamlEndpoint}/sso")));

            idp.SingleLogoutServices.Add(new ProtocolEndpoint(new Uri("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect"), new Uri($"{rootUrl}/{idpOptions.SamlEndpoint}/slo")));
            idp.SingleLogoutServices.Add(new ProtocolEndpoint(new Uri("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST"), new Uri($"{rootUrl}/{idpOptions.SamlEndpoint}/slo")));
            idp.SingleLogoutServices.Add(new ProtocolEndpoint(new Uri("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Artifact"), new Uri($"{rootUrl}/{idpOptions.SamlEndpoint}/slo")));

            // Artifact resolution uses the SOAP binding and is added under key 0, the same index
            // the endpoint itself carries.
            idp.ArtifactResolutionServices.Add(0, new IndexedEndpoint(0, new Uri("urn:oasis:names:tc:SAML:2.0:bindings:SOAP"), new Uri($"{rootUrl}/{idpOptions.SamlEndpoint}/ars")));

            return idp;
        }

        internal virtual IEnumerable<KeyDescriptor> GetSigningKeyDescriptors(IEnumerable<SecurityKey> validationKeys)
        {
            // A null list becomes empty and null entries are skipped, so each descriptor wraps a
            // real key marked for signing. The query is deferred and builds new descriptors every
            // time it is enumerated.
            validationKeys = validationKeys ?? new List<SecurityKey>();

            return validationKeys
                .Where(x => x != null)
                .Select(y => new KeyDescriptor(new Microsoft.IdentityModel.Xml.KeyInfo(y))
                {
                    Use = KeyType.Signing
                });
        }
    }
}
