/*
 * Identity-provider variant of the single logout response generator. It only forwards its
 * dependencies, including the artifact service and CSP options, to
 * SamlBaseSingleLogoutResponseGenerator, which holds all the behaviour.
 */
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.MessageSerialization.Interfaces;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;

namespace Cydetra.Saml.Generators
{
    public class SamlIdpSingleLogoutResponseGenerator : SamlBaseSingleLogoutResponseGenerator
    {
        /// <summary>
        /// The body is empty and each argument goes to the base constructor in the same order, so
        /// adding a dependency means changing both signatures.
        /// </summary>
        public SamlIdpSingleLogoutResponseGenerator(
            ISamlBindingService bindingService, 
            ISamlSigningService signingService, 
            ISamlEncryptionService encryptionService, 
            ISamlArtifactService artifactService,
            IDateTimeService dateTimeService, 
            ISamlSigningCertificateStore signingCertificateStore, 
            ISamlArtifactStore artifactStore,
            SamlOptions samlOptions, 
            SamlCspOptions cspOptions, 
            SigningOptions signingOptions, 
            ILogger<ISamlResponseGenerator> logger,
            ISamlMessageXmlSerializer samlMessageXmlSerializer)
            : base(
                  bindingService, 
                  signingService, 
                  encryptionService, 
                  artifactService, 
                  dateTimeService, 
                  signingCertificateStore, 
                  artifactStore,
                  samlOptions, 
                  cspOptions, 
                  signingOptions, 
                  logger,
                  samlMessageXmlSerializer)
        {
        }
    }
}
