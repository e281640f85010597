/*
 * Checks that a message's issuer is a registered client whose ProtocolType is exactly "saml2p". It
 * then attaches that client to the message in a new result. The base validation runs first, and
 * its error result is passed back unchanged.
 */
using System;
using System.Threading.Tasks;

using Cydetra.Saml.Models;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Validation.Validators
{
	internal class IdentityServerClientValidator : ValidatorDecorator
	{
		private readonly ISamlClientStore clientStore;

		public IdentityServerClientValidator(ISamlClientStore clientStore, IValidator validator)
			: base( validator )
		{
			this.clientStore = clientStore ?? throw new ArgumentNullException( nameof( clientStore ) );
		}

		public override async Task<SamlValidationResult> Validate()
		{
			// The base validation is awaited before the lookup, so message is always a result that
			// has passed validation so far.
			var result = await base.Validate();
			if( result.IsError )
				return result;

			ValidatedSamlMessage message = result.ValidatedMessage;

			SamlClient client = await clientStore.FindClientById( message.Message.Issuer.Id );
			if( client == null )
			{
				return Invalid( message, "Invalid Service Provider", "Unrecognized SAML service provider - cannot find Client configuration", "Message issued by '" + message.Message.Issuer.Id + "'. No Client has been registered with this ClientId" );
			}

			// The comparison is ordinal and case-sensitive, so "SAML2P" or a null ProtocolType is
			// rejected.
			if( client.ProtocolType != "saml2p" )
			{
				return Invalid( message, "Invalid Service Provider", "Client is not configured for saml2p" );
			}

			// The client is set on the same message object, so the new result gives callers access
			// to it through ValidatedMessage.Client.
			message.Client = client;

			return new SamlValidationResult( message );
		}
	}
}
