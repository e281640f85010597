/*
 * Validates a logout request that a service provider sends to the identity provider. Parameters,
 * binding, raw URL, root URL, issuer and an optional subject are wrapped in a nested chain of
 * validators. The outermost one is awaited and the result is logged. This chain is the longest of
 * these validators: it adds a NameID check that uses the name-ID and claims services, and passes
 * RequireAuthenticatedUserForLogoutRequests to two of its validators. Failures come back as an
 * error result, while missing arguments throw.
 */
using System;
using System.Collections.Specialized;
using System.Security.Claims;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Cydetra.Saml.Configuration;
using Cydetra.Saml.Generators;
using Cydetra.Saml.Logging;
using Cydetra.Saml.Services;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation.Validators;

namespace Cydetra.Saml.Validation
{
	public class SamlSingleLogoutRequestValidator : ISamlSingleLogoutRequestValidator
	{
		/// <summary>
		/// nameIdGenerator, nameIdService and claimsService are used in this class only to build
		/// the SamlIdpNameIdValidator in the chain.
		/// </summary>
		private readonly ISamlNameIdGenerator nameIdGenerator;
		private readonly ISamlClientStore clientStore;
		private readonly IServiceProviderStore serviceProviderStore;
		private readonly ISamlTimeComparer timeComparer;
		private readonly ISamlSignatureValidationService signatureValidationService;
		private readonly ISamlEndpointService endpointService;
		private readonly SamlIdpOptions samlOptions;
		private readonly ILogger<ISamlSingleLogoutRequestValidator> logger;
		private readonly ISamlNameIdService nameIdService;
		private readonly ISamlClaimsService claimsService;

		public SamlSingleLogoutRequestValidator(
			ISamlNameIdGenerator nameIdGenerator,
			ISamlClientStore clientStore,
			IServiceProviderStore serviceProviderStore,
			ISamlTimeComparer timeComparer,
			ISamlSignatureValidationService signatureValidationService,
			SamlIdpOptions samlOptions,
			ISamlNameIdService nameIdService,
			ISamlClaimsService claimsService,
			ISamlEndpointService endpointService,
			ILogger<ISamlSingleLogoutRequestValidator> logger)
		{
			// Dependencies are stored as given without null checks. A null logger first shows up
			// when Validate writes its opening debug line, and other null dependencies only when
			// the chain uses them.
			this.nameIdGenerator = nameIdGenerator;
			this.clientStore = clientStore;
			this.serviceProviderStore = serviceProviderStore;
			this.timeComparer = timeComparer;
			this.signatureValidationService = signatureValidationService;
			this.samlOptions = samlOptions;
			this.nameIdService = nameIdService;
			this.claimsService = claimsService;
			this.endpointService = endpointService;
			this.logger = logger;
		}

		public async Task<SamlValidationResult> Validate(
			NameValueCollection parameters,
			string bindingType,
			string rawUrl,
			string rootUrl,
			string issuerUri,
			ClaimsPrincipal subject = null)
		{
			// Logged before the argument checks, so it is written even for calls that then throw.
			logger.LogDebug( "Starting SAML SLO request validation" );

			if( parameters == null )
				throw new ArgumentNullException( nameof( parameters ) );
			if( string.IsNullOrWhiteSpace( bindingType ) )
				throw new ArgumentNullException( nameof( bindingType ) );
			// Only parameters, bindingType and rawUrl are required. The remaining values,
			// including a null subject, go to the chain unchecked.
			if( string.IsNullOrWhiteSpace( rawUrl ) )
				throw new ArgumentNullException( nameof( rawUrl ) );

			// Build the validator chain
			var validator = this.BuildValidatorChain( parameters, bindingType, rawUrl, rootUrl, issuerUri, subject );

			// Validate
			var result = await validator.Validate();

			if( samlOptions.LogSamlMessages && result.ValidatedMessage != null )
			{
				// The decoded message is logged, and only when LogSamlMessages is on and a parsed
				// message exists.
				logger.LogDebug( "Received SAML request:\n" + result.ValidatedMessage.DecodedRawSamlMessage );
			}

			if( result.IsError )
			{
				var validatedMessageLog = new ValidatedSamlMessageLog( result.ValidatedMessage );

				// Error level carries the description and message summary. The optional
				// DebugDetails that follow stay at Debug level.
				logger.LogError( $"{result.ErrorDescription}\n{validatedMessageLog}" );

				// Additional debugging information
				if( !string.IsNullOrWhiteSpace( result.DebugDetails ) )
				{
					logger.LogDebug( result.DebugDetails );
				}
			}
			else
			{
				logger.LogTrace( "SAML SLO request validation successful" );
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
			// SignatureValidator, driven by RequireSignedLogoutRequests, is outermost, and
			// SamlIdpNameIdValidator sits directly inside it.
			// RequireAuthenticatedUserForLogoutRequests is given both to that validator and to
			// SamlLogoutRequestValidator. The time comparer and tolerance are passed to both the
			// issue-instant and the logout request validators. SamlRequestValidator, holding the
			// raw input, is innermost.
			return new SignatureValidator( samlOptions.RequireSignedLogoutRequests, signatureValidationService,
				new SamlIdpNameIdValidator( samlOptions, nameIdService, claimsService, nameIdGenerator, samlOptions.RequireAuthenticatedUserForLogoutRequests,
					new SamlIdpDestinationValidator( samlOptions,
						new IdentityServerClientValidator( clientStore,
							new ServiceProviderValidator( serviceProviderStore, endpointService, samlOptions,
								new IssueInstantValidator( timeComparer, samlOptions.TimeComparisonTolerance, samlOptions.MessageTrustLength,
									new SamlLogoutRequestValidator( timeComparer, samlOptions.TimeComparisonTolerance, samlOptions.RequireAuthenticatedUserForLogoutRequests,
										new CoreParameterValidator(
											new SamlRequestValidator( parameters, bindingType, rawUrl, rootUrl, issuerUri, subject ) ) ) ) ) ) ) ) );
		}
	}
}
