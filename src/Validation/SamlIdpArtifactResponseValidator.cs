/*
 * Validates an ArtifactResponse returned for an earlier artifact request by nesting validators
 * around the response text and the ID of that request. It awaits the outermost one and logs the
 * outcome. The chain matches the one for ArtifactResolve requests except that it has no
 * destination check. The innermost SOAP validator gets only the response and no root URL. An extra
 * validator holds artifactRequestId for the response check.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens.Saml2;

using Cydetra.Saml.Configuration;
using Cydetra.Saml.Logging;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation.Validators;

namespace Cydetra.Saml.Validation
{
	/// <summary>
	/// Shared dependencies are kept in read-only fields, and each response's data goes only into
	/// the chain built for that call.
	/// </summary>
	public class SamlIdpArtifactResponseValidator : ISamlIdpArtifactResponseValidator
	{
		private readonly ISamlSignatureValidationService signatureValidationService;
		private readonly ISamlTimeComparer timeComparer;
		private readonly ISamlClientStore clientStore;
		private readonly IServiceProviderStore serviceProviderStore;
		private readonly ISamlEndpointService endpointService;
		private readonly SamlIdpOptions options;
		private readonly ILogger<ISamlIdpArtifactResponseValidator> logger;

		public SamlIdpArtifactResponseValidator(
			ISamlClientStore clientStore,
			IServiceProviderStore serviceProviderStore,
			ISamlSignatureValidationService signatureValidationService,
			ISamlEndpointService endpointService,
			ISamlTimeComparer timeComparer,
			SamlIdpOptions options,
			ILogger<ISamlIdpArtifactResponseValidator> logger)
		{
			this.clientStore = clientStore ?? throw new ArgumentNullException( nameof( clientStore ) );
			this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException( nameof( serviceProviderStore ) );
			this.signatureValidationService = signatureValidationService ?? throw new ArgumentNullException( nameof( signatureValidationService ) );
			this.endpointService = endpointService ?? throw new ArgumentNullException( nameof( endpointService ) );
			this.timeComparer = timeComparer ?? throw new ArgumentNullException( nameof( timeComparer ) );
			this.options = options ?? throw new ArgumentNullException( nameof( options ) );
			this.logger = logger ?? throw new ArgumentNullException( nameof( logger ) );
		}

		/// <summary>
		/// artifactRequestId identifies the request this response must answer. It is handed to the
		/// response validator in the chain and is not compared here.
		/// </summary>
		public async Task<SamlValidationResult> Validate(
			string response,
			Saml2Id artifactRequestId)
		{
			// A blank response and a null request ID both throw before any chain is built, so the
			// chain always receives both values.
			if( string.IsNullOrWhiteSpace( response ) )
				throw new ArgumentNullException( nameof( response ) );
			if( artifactRequestId == null )
				throw new ArgumentNullException( nameof( artifactRequestId ) );

			logger.LogDebug( "Starting SAML ArtifactResponse validation" );

			// Build the validator chain
			var validator = this.BuildValidatorChain( response, artifactRequestId );

			// Validate
			var result = await validator.Validate();

			// The raw, undecoded message is logged here, and only when the option is on and the
			// result carries a parsed message.
			if( options.LogSamlMessages && result.ValidatedMessage != null )
			{
				logger.LogDebug( "Received SAML response:\n" + result.ValidatedMessage.RawSamlMessage );
			}

			if( result.IsError )
			{
				var validatedMessageLog = new ValidatedSamlMessageLog( result.ValidatedMessage );

				// A failure is returned as well as logged. The caller still has to check IsError.
				logger.LogError( $"{result.ErrorDescription}\n{validatedMessageLog}" );

				// Additional debugging information
				if( !string.IsNullOrWhiteSpace( result.DebugDetails ) )
				{
					logger.LogDebug( result.DebugDetails );
				}
			}
			else
			{
				logger.LogTrace( "SAML ArtifactResponse validation successful" );
			}

			return result;
		}

		private IValidator BuildValidatorChain(
			string response,
			Saml2Id artifactRequestId)
		{
			// RequireSignedArtifactResponses controls the outermost signature validator. The
			// client and service provider validators sit between it and the issue-instant and
			// response checks, and the SOAP validator with the response is innermost.
			return new SamlArtifactMessageSignatureValidator( signatureValidationService, options.RequireSignedArtifactResponses,
				new IdentityServerClientValidator( clientStore,
					new ServiceProviderValidator( serviceProviderStore, endpointService, options,
						new IssueInstantValidator( timeComparer, options.TimeComparisonTolerance, options.MessageTrustLength,
							new SamlArtifactResponseValidator( artifactRequestId,
								new SamlSoapValidator( response ) ) ) ) ) );
		}
	}
}
