using System;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.IdentityModel.Xml;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Models;
using KeyDescriptor = Cydetra.IdentityModel.Metadata.KeyDescriptor;

namespace Cydetra.Saml.Services
{
    /// <summary>
    /// Writes an entity descriptor as SAML 2.0 metadata (an md:EntityDescriptor), with its roles'
    /// children in the order of the metadata schema.
    /// </summary>
    public class SamlMetadataSerializer : ISamlMetadataSerializer
    {
        private const string MetadataNamespace = "urn:oasis:names:tc:SAML:2.0:metadata";
        private const string MetadataPrefix = "md";
        private const string XmlnsNamespace = "http://www.w3.org/2000/xmlns/";

        public Task<string> Serialize(SamlEntityDescriptor descriptor)
        {
            var document = new XmlDocument { XmlResolver = null };
            var entityDescriptor = document.CreateElement(MetadataPrefix, "EntityDescriptor", MetadataNamespace);
            // The signature namespace is declared once here, for the KeyInfo of every key.
            entityDescriptor.SetAttributeNode(document.CreateAttribute("xmlns", "ds", XmlnsNamespace)).Value = XmlSignatureConstants.Namespace;
            entityDescriptor.SetAttribute("entityID", descriptor.EntityId.Id);
            document.AppendChild(entityDescriptor);

            // An identity provider describes only its IdP role.
            foreach (IdentityProviderSingleSignOnDescriptor role in descriptor.RoleDescriptors)
            {
                WriteIdpDescriptor(entityDescriptor, role);
            }

            return Task.FromResult(document.OuterXml);
        }

        private static void WriteIdpDescriptor(XmlElement parent, IdentityProviderSingleSignOnDescriptor descriptor)
        {
            var element = AppendElement(parent, "IDPSSODescriptor");
            element.SetAttribute("protocolSupportEnumeration", string.Join(" ", descriptor.ProtocolsSupported.Select(x => x.OriginalString)));
            element.SetAttribute("WantAuthnRequestsSigned", XmlConvert.ToString(descriptor.WantAuthenticationRequestsSigned));

            // Schema order: KeyDescriptor, ArtifactResolutionService, SingleLogoutService,
            // NameIDFormat, SingleSignOnService.
            foreach (var key in descriptor.Keys)
            {
                WriteKeyDescriptor(element, key);
            }

            foreach (var endpoint in descriptor.ArtifactResolutionServices.Values.OrderBy(x => x.Index))
            {
                var service = WriteEndpoint(element, "ArtifactResolutionService", endpoint);
                service.SetAttribute("index", XmlConvert.ToString(endpoint.Index));
            }

            foreach (var endpoint in descriptor.SingleLogoutServices)
            {
                WriteEndpoint(element, "SingleLogoutService", endpoint);
            }

            foreach (var format in descriptor.NameIdentifierFormats)
            {
                AppendElement(element, "NameIDFormat").InnerText = format.OriginalString;
            }

            foreach (var endpoint in descriptor.SingleSignOnServices)
            {
                WriteEndpoint(element, "SingleSignOnService", endpoint);
            }
        }

        private static void WriteKeyDescriptor(XmlElement parent, KeyDescriptor key)
        {
            var element = AppendElement(parent, "KeyDescriptor");

            // Without a use the key serves both signing and encryption, as the schema says.
            if (key.Use == KeyType.Signing)
            {
                element.SetAttribute("use", "signing");
            }

            // The XML signature serializer writes the KeyInfo as it was built from the key: an
            // X509Data with the certificate for a certificate's key.
            using (var writer = element.CreateNavigator().AppendChild())
            {
                new DSigSerializer { Prefix = "ds" }.WriteKeyInfo(writer, key.KeyInfo);
            }
        }

        private static XmlElement WriteEndpoint(XmlElement parent, string localName, ProtocolEndpoint endpoint)
        {
            var element = AppendElement(parent, localName);
            element.SetAttribute("Binding", endpoint.Binding.OriginalString);
            element.SetAttribute("Location", endpoint.Location.OriginalString);
            return element;
        }

        private static XmlElement AppendElement(XmlElement parent, string localName)
        {
            var element = parent.OwnerDocument.CreateElement(MetadataPrefix, localName, MetadataNamespace);
            parent.AppendChild(element);
            return element;
        }
    }
}
