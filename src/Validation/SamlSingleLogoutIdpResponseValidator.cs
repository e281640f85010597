/*
 * Validates a logout response that a service provider sends back after a logout started by the
 * identity provider. The response arrives as request parameters together with the binding type and
 * raw URL. Like the other validators, it nests a chain of validators around that input, awaits the
 * outermost one, and logs the result. The innermost SamlRequestValidator receives all the
 * per-request values, including the optional subject. Unlike the artifact validators, the decoded
 * message text is what gets logged.
 */
using System;
using System.Collections.Specialized;
using System.Security.Claims;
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
	/// No per-request state is held in fields, so one instance can serve many responses.
	/// </summary>
	public class SamlSingleLogoutIdpResponseValidator : ISamlSingleLogoutIdpResponseValidator
	{
		private readonly ISamlClientStore clientStore;
		private readonly IServiceProviderStore serviceProviderStore;
		private readonly ISamlTimeComparer timeComparer;
		private readonly ISamlSignatureValidationService signatureValidationService;
		private readonly ISamlEndpointService endpointService;
		private readonly SamlIdpOptions samlOptions;
		private readonly ILogger<ISamlSingleLogoutIdpResponseValidator> logger;

		public SamlSingleLogoutIdpResponseValidator(
			ISamlClientStore clientStore,
			IServiceProviderStore serviceProviderStore,
			ISamlTimeComparer timeComparer,
			ISamlSignatureValidationService signatureValidationService,
			ISamlEndpointService endpointService,
			SamlIdpOptions samlOptions,
			ILogger<ISamlSingleLogoutIdpResponseValidator> logger)
		{
			this.clientStore = clientStore ?? throw new ArgumentNullException( nameof( clientStore ) );
			this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException( nameof( serviceProviderStore ) );
			this.timeComparer = timeComparer ?? throw new ArgumentNullException( nameof( timeComparer ) );
			this.signatureValidationService = signatureValidationService ?? throw new ArgumentNullException( nameof( signatureValidationService ) );
			this.samlOptions = samlOptions ?? throw new ArgumentNullException( nameof( samlOptions ) );
			this.logger = logger ?? throw new ArgumentNullException( nameof( logger ) );
			// endpointService is assigned last, but the order of these assignments has no effect
			// because each one only stores a checked argument.
			this.endpointService = endpointService ?? throw new ArgumentNullException( nameof( endpointService ) );
		}

		public async Task<SamlValidationResult> Validate(
			NameValueCollection parameters,
			string bindingType,
			string rawUrl,
			string rootUrl,
			string issuerUri,
			ClaimsPrincipal subject = null)
		{
			// This line runs before the argument checks, so it is written even when an
			// ArgumentNullException follows.
			logger.LogDebug( "Starting SAML IdP-Initiated SLO response validation" );

			if( parameters == null )
				throw new ArgumentNullException( nameof( parameters ) );
			if( string.IsNullOrWhiteSpace( bindingType ) )
				throw new ArgumentNullException( nameof( bindingType ) );
			// rootUrl, issuerUri and subject are not checked here and pass to SamlRequestValidator
			// as given, so any of them may be null.
			if( string.IsNullOrWhiteSpace( rawUrl ) )
				throw new ArgumentNullException( nameof( rawUrl ) );

			// Build the validator chain
			var validator = this.BuildValidatorChain( parameters, bindingType, rawUrl, rootUrl, issuerUri, subject );

			// Validate
			var result = await validator.Validate();

			if( samlOptions.LogSamlMessages && result.ValidatedMessage != null )
			{
				// DecodedRawSamlMessage is logged here rather than RawSamlMessage.
				logger.LogDebug( "Received SAML response:\n" + result.ValidatedMessage.DecodedRawSamlMessage );
			}

			if( result.IsError )
			{
				var validatedMessageLog = new ValidatedSamlMessageLog( result.ValidatedMessage );

				// The summary object is built from ValidatedMessage and logged together with the
				// error description in one Error entry.
				logger.LogError( $"{result.ErrorDescription}\n{validatedMessageLog}" );

				// Additional debugging information
				if( !string.IsNullOrWhiteSpace( result.DebugDetails ) )
				{
					logger.LogDebug( result.DebugDetails );
				}
			}
			else
			{
				logger.LogTrace( "SAML IdP-Initiated SLO response validation successful" );
			}

			return result;
		}

		private IValidator BuildValidatorChain(
			NameValueCollection parameters,
			string bindingType,
			string rawUrl,
			string rootUrl,
			string issuerUri,
			ClaimsPrincipal subject = null)
		{
			// RequireSignedLogoutResponses is given to the outermost SignatureValidator. Inside it
			// come the destination, client, service provider and issue-instant checks. Next is
			// SamlLogoutResponseValidator, then CoreParameterValidator, and innermost
			// SamlRequestValidator, which alone holds the raw parameters. Only the outermost
			// object is called.
			return new SignatureValidator( samlOptions.RequireSignedLogoutResponses, signatureValidationService,
				new SamlIdpDestinationValidator( samlOptions,
					new IdentityServerClientValidator( clientStore,
						new ServiceProviderValidator( serviceProviderStore, endpointService, samlOptions,
							new IssueInstantValidator( timeComparer, samlOptions.TimeComparisonTolerance, samlOptions.MessageTrustLength,
								new SamlLogoutResponseValidator(
									new CoreParameterValidator(
										new SamlRequestValidator( parameters, bindingType, rawUrl, rootUrl, issuerUri, subject ) ) ) ) ) ) ) );
		}
	}
}
