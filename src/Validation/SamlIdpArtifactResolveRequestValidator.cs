/*
 * Validates an incoming ArtifactResolve request by nesting a set of validators around the raw
 * request and root URL, awaiting the outermost one, and logging the outcome. Each validator takes
 * the next one in its constructor, so a new chain holding that call's request data is built on
 * every call, while the injected stores, services and options are shared by all calls. Both
 * success and failure come back to the caller as a SamlValidationResult. Validation problems are
 * logged, not thrown.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Cydetra.Saml.Configuration;
using Cydetra.Saml.Logging;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation.Validators;

namespace Cydetra.Saml.Validation
{
	/// <summary>
	/// Apart from the logger, the fields hold only what the validator chain needs, and none of them
	/// change after construction, so nothing from one request carries over to the next.
	/// </summary>
	public class SamlIdpArtifactResolveRequestValidator : ISamlIdpArtifactResolveRequestValidator
	{
		private readonly ISamlClientStore clientStore;
		private readonly IServiceProviderStore serviceProviderStore;
		private readonly ISamlTimeComparer timeComparer;
		private readonly ISamlSignatureValidationService signatureValidationService;
		private readonly ISamlEndpointService endpointService;
		private readonly SamlIdpOptions samlOptions;
		private readonly ILogger<ISamlIdpArtifactResolveRequestValidator> logger;

		public SamlIdpArtifactResolveRequestValidator(
			ISamlClientStore clientStore,
			IServiceProviderStore serviceProviderStore,
			ISamlTimeComparer timeComparer,
			ISamlSignatureValidationService signatureValidationService,
			ISamlEndpointService endpointService,
			SamlIdpOptions samlOptions,
			ILogger<ISamlIdpArtifactResolveRequestValidator> logger)
		{
			// Each dependency is checked for null once here, so Validate and BuildValidatorChain
			// can use the fields without further checks.
			this.clientStore = clientStore ?? throw new ArgumentNullException( nameof( clientStore ) );
			this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException( nameof( serviceProviderStore ) );
			this.timeComparer = timeComparer ?? throw new ArgumentNullException( nameof( timeComparer ) );
			this.signatureValidationService = signatureValidationService ?? throw new ArgumentNullException( nameof( signatureValidationService ) );
			this.endpointService = endpointService ?? throw new ArgumentNullException( nameof( endpointService ) );
			this.samlOptions = samlOptions ?? throw new ArgumentNullException( nameof( samlOptions ) );
			this.logger = logger ?? throw new ArgumentNullException( nameof( logger ) );
		}

		public async Task<SamlValidationResult> Validate(string request, string rootUrl)
		{
			// Empty or whitespace-only strings also throw ArgumentNullException, so missing input
			// ends in an exception rather than an error result.
			if( string.IsNullOrWhiteSpace( request ) )
				throw new ArgumentNullException( nameof( request ) );
			if( string.IsNullOrWhiteSpace( rootUrl ) )
				throw new ArgumentNullException( nameof( rootUrl ) );

			logger.LogDebug( "Starting SAML ArtifactResolve Request validation" );

			// Build the validator chain
			var validator = this.BuildValidatorChain( request, rootUrl );

			// Validate
			var result = await validator.Validate();

			// Log the saml message if enabled
			if( samlOptions.LogSamlMessages && result.ValidatedMessage != null )
			{
				// The null check skips this log for results that carry no message, and nothing is
				// logged at all when LogSamlMessages is off.
				logger.LogDebug( "Received SAML request:\n" + result.ValidatedMessage.RawSamlMessage );
			}

			if( result.IsError )
			{
				var validatedMessageLog = new ValidatedSamlMessageLog( result.ValidatedMessage );

				// The description and message summary go out at Error level, while DebugDetails
				// below stays at Debug level and is written only when it is not blank.
				logger.LogError( $"{result.ErrorDescription}\n{validatedMessageLog}" );

				// Additional debugging information
				if( !string.IsNullOrWhiteSpace( result.DebugDetails ) )
				{
					logger.LogDebug( result.DebugDetails );
				}
			}
			else
			{
				logger.LogTrace( "SAML ArtifactResolve Request validation successful" );
			}

			return result;
		}

		private IValidator BuildValidatorChain(
			string request,
			string rootUrl)
		{
			// The SOAP validator is the innermost object and the only one given the request and
			// rootUrl, while the signature validator is the outermost and the only one called from
			// Validate. RequireSignedArtifactResolveRequests is passed to it. Changing the nesting
			// changes which validator wraps which.
			return new SamlArtifactMessageSignatureValidator( signatureValidationService, samlOptions.RequireSignedArtifactResolveRequests,
				new SamlIdpDestinationValidator( samlOptions,
					new IdentityServerClientValidator( clientStore,
						new ServiceProviderValidator( serviceProviderStore, endpointService, samlOptions,
							new IssueInstantValidator( timeComparer, samlOptions.TimeComparisonTolerance, samlOptions.MessageTrustLength,
								new SamlArtifactResolveRequestValidator(
									new SamlSoapValidator( request, rootUrl ) ) ) ) ) ) );
		}
	}
}
