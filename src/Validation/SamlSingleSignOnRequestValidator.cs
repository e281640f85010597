/*
 * Validates an incoming SSO authentication request by nesting validators around the request
 * parameters, binding type, raw URL, root URL, issuer and optional subject. It awaits the
 * outermost validator and logs the result at levels that depend on success or failure. The chain
 * matches the one for logout responses except for its innermost message check, which is
 * SamlAuthenticationRequestValidator. Signing is controlled by WantAuthenticationRequestsSigned.
 * Missing required arguments throw, while every other failure comes back inside the result.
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
	/// Holds only shared dependencies, so the same instance can validate many requests.
	/// </summary>
	public class SamlSingleSignOnRequestValidator : ISamlSingleSignOnRequestValidator
	{
		private readonly ISamlClientStore clientStore;
		private readonly IServiceProviderStore serviceProviderStore;
		private readonly ISamlTimeComparer timeComparer;
		private readonly ISamlSignatureValidationService signatureValidationService;
		private readonly ISamlEndpointService endpointService;
		private readonly SamlIdpOptions samlOptions;
		/// <summary>
		/// The logger category is this concrete class, whereas the other validators here use their
		/// interface type as the category.
		/// </summary>
		private readonly ILogger<SamlSingleSignOnRequestValidator> logger;

		public SamlSingleSignOnRequestValidator(
			ISamlClientStore clientStore,
			IServiceProviderStore serviceProviderStore,
			ISamlTimeComparer timeComparer,
			ISamlSignatureValidationService signatureValidationService,
			ISamlEndpointService endpointService,
			SamlIdpOptions samlOptions,
			ILogger<SamlSingleSignOnRequestValidator> logger)
		{
			// Every dependency is null-checked, so construction fails at once if a service is not
			// registered.
			this.clientStore = clientStore ?? throw new ArgumentNullException( nameof( clientStore ) );
			this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException( nameof( serviceProviderStore ) );
			this.timeComparer = timeComparer ?? throw new ArgumentNullException( nameof( timeComparer ) );
			this.signatureValidationService = signatureValidationService ?? throw new ArgumentNullException( nameof( signatureValidationService ) );
			this.endpointService = endpointService ?? throw new ArgumentNullException( nameof( endpointService ) );
			this.samlOptions = samlOptions ?? throw new ArgumentNullException( nameof( samlOptions ) );
			this.logger = logger ?? throw new ArgumentNullException( nameof( logger ) );
		}

		public async Task<SamlValidationResult> Validate(
			NameValueCollection parameters,
			string bindingType,
			string rawUrl,
			string rootUrl,
			string issuerUri,
			ClaimsPrincipal subject = null)
		{
			// Written before the argument checks below, so it appears even for calls that throw.
			logger.LogDebug( "Starting SAML SSO request validation" );

			if( parameters == null )
				throw new ArgumentNullException( nameof( parameters ) );
			if( string.IsNullOrWhiteSpace( bindingType ) )
				throw new ArgumentNullException( nameof( bindingType ) );
			// Whitespace-only values count as missing and throw ArgumentNullException. rootUrl,
			// issuerUri and subject are passed on unchecked.
			if( string.IsNullOrWhiteSpace( rawUrl ) )
				throw new ArgumentNullException( nameof( rawUrl ) );

			// Build the validator chain
			var validator = this.BuildValidatorChain( parameters, bindingType, rawUrl, rootUrl, issuerUri, subject );

			// Validate
			var result = await validator.Validate();

			if( samlOptions.LogSamlMessages && result.ValidatedMessage != null )
			{
				// The decoded request is logged only when LogSamlMessages is on and the chain
				// produced a parsed message.
				logger.LogDebug( "Received SAML request:\n" + result.ValidatedMessage.DecodedRawSamlMessage );
			}

			if( result.IsError )
			{
				var validatedMessageLog = new ValidatedSamlMessageLog( result.ValidatedMessage );

				// The failure is logged with a summary of the message and then returned. Nothing
				// is thrown for a validation error.
				logger.LogError( $"{result.ErrorDescription}\n{validatedMessageLog}" );

				// Additional debugging information
				if( !string.IsNullOrWhiteSpace( result.DebugDetails ) )
				{
					logger.LogDebug( result.DebugDetails );
				}
			}
			else
			{
				logger.LogTrace( "SAML SSO request validation successful" );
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
			// WantAuthenticationRequestsSigned is passed to the outermost SignatureValidator.
			// Inside it come the destination, client, service provider and issue-instant checks,
			// then SamlAuthenticationRequestValidator and CoreParameterValidator.
			// SamlRequestValidator, holding all the per-request input, is innermost.
			return new SignatureValidator( samlOptions.WantAuthenticationRequestsSigned, signatureValidationService,
				new SamlIdpDestinationValidator( samlOptions,
					new IdentityServerClientValidator( clientStore,
						new ServiceProviderValidator( serviceProviderStore, endpointService, samlOptions,
							new IssueInstantValidator( timeComparer, samlOptions.TimeComparisonTolerance, samlOptions.MessageTrustLength,
								new SamlAuthenticationRequestValidator(
									new CoreParameterValidator(
										new SamlRequestValidator( parameters, bindingType, rawUrl, rootUrl, issuerUri, subject ) ) ) ) ) ) ) );
		}
	}
}
