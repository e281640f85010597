/*
 * Identity-provider variant of the artifact response generator. Its only code is a constructor
 * that hands the injected services, stores, options, logger and serializer to
 * SamlBaseArtifactResponseGenerator, which holds all the behaviour.
 */
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.MessageSerialization.Interfaces;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;

namespace Cydetra.Saml.Generators
{
    public class SamlIdpArtifactResponseGenerator : SamlBaseArtifactResponseGenerator
    {
        /// <summary>
        /// The body is empty and every argument is forwarded in the same order, so the base class
        /// receives exactly what was injected.
        /// </summary>
        public SamlIdpArtifactResponseGenerator(
            ISamlBindingService bindingService,
            ISamlSigningService signingService,
            ISamlEncryptionService encryptionService,
            IDateTimeService dateTimeService,
            ISamlTimeComparer timeComparer,
            ISamlSigningCertificateStore signingCertificateStore,
            ISamlArtifactStore artifactStore,
            SamlOptions samlOptions,
            SigningOptions signingOptions,
            ILogger<ISamlArtifactResponseGenerator> logger,
            ISamlMessageXmlSerializer samlMessageXmlSerializer)
            : base(
                  bindingService,
                  signingService,
                  encryptionService,
                  dateTimeService,
                  timeComparer,
                  signingCertificateStore,
                  artifactStore,
                  samlOptions,
                  signingOptions,
                  logger,
                  samlMessageXmlSerializer)
        {
        }
    }
}
