/*
 * Checks the SAML service registrations once at startup. It resolves stores from a new scope and
 * throws InvalidOperationException if the service provider, persisted grant or artifact store is
 * missing. The checks run in that order, so the first missing store stops the rest. It logs
 * informational notes when the in-memory grant or artifact store is registered, and warns about
 * the RequireValidSamlLogoutRequests setting. The verification flag is set only after every check
 * has passed.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Cydetra.Saml.Configuration;
using Cydetra.Saml.Stores;
using Microsoft.Extensions.DependencyInjection;

namespace Cydetra.Saml.Validation
{
	public class SamlStartupValidator : ISamlStartupValidator
	{
		/// <summary>
		/// Virtual, like the two helpers, so a subclass can change the checks. The returned task is
		/// always already completed.
		/// </summary>
		public virtual Task Validate( IServiceProvider services )
		{
			if( services == null )
				throw new ArgumentNullException( nameof( services ) );

			var loggerFactory = services.GetService<ILoggerFactory>();
			// A missing logger factory is reported as ArgumentNullException naming loggerFactory,
			// even though it is a service and not an argument.
			if( loggerFactory == null )
				throw new ArgumentNullException( nameof( loggerFactory ) );

			var logger = loggerFactory.CreateLogger( "Cydetra.Saml.Startup" );

			// A scope is created so that scoped store registrations can be resolved. It is
			// disposed when the using block ends, even if a check throws.
			using( var svcScope = services.GetService<IServiceScopeFactory>().CreateScope() )
			{
				var scopedServices = svcScope.ServiceProvider;

				if( scopedServices.GetService<IServiceProviderStore>() == null )
				{
					logger.LogCritical( "No storage mechanism for SAML service providers specified. Use the 'AddInMemoryServiceProviders' extension method to register a development version." );
					throw new InvalidOperationException( "No storage mechanism for SAML service providers specified. Use the 'AddInMemoryServiceProviders' extension method to register a development version." );
				}

				// This runs after the service provider store check, so a missing service provider
				// store is reported first.
				this.ValidatePersistedGrantStore( scopedServices, logger );

				this.ValidateArtifactStore( scopedServices, logger );

				// Check for logout request NameID validation breaking change
				var options = services.GetService<SamlIdpOptions>();
				if( options != null && options.RequireValidSamlLogoutRequests == false )
				{
					logger.LogWarning( "Upcoming protocol breaking change: Logout requests - The `RequireValidSamlLogoutRequests` setting will be removed in the next major version and invalid SAML logout requests will always result in an error" );
				}
			}

			// Reached only when no check above threw. GetRequiredService throws if
			// SamlConfigVerificationStatus is not registered.
			services.GetRequiredService<SamlConfigVerificationStatus>().IsSamlConfigurationVerified = true;

			return Task.CompletedTask;
		}

		internal virtual void ValidateArtifactStore( IServiceProvider services, ILogger logger )
		{
			var artifactStore = services.GetService<ISamlArtifactStore>()
			                    ?? throw new InvalidOperationException( "ISamlArtifactStore is not registered" );

			var inMemoryStoreTypeName = typeof( SamlInMemoryArtifactStore ).FullName;

			// Full type names are compared, so only exactly SamlInMemoryArtifactStore triggers the
			// note. A subclass has a different name and stays silent.
			if( artifactStore.GetType().FullName == inMemoryStoreTypeName )
			{
				logger.LogInformation( "You are using the in-memory version of the SAML artifact store. This will store sensitive SAML messages in memory only. If you are using Artifact binding in production, you will want to switch to a different store implementation." );
			}
		}

		internal virtual void ValidatePersistedGrantStore( IServiceProvider services, ILogger logger )
		{
			var store = services.GetService<ISamlPersistedGrantStore>()
			            ?? throw new InvalidOperationException( "ISamlPersistedGrantStore is not registered" );

			var inMemoryStoreTypeName = typeof( SamlInMemoryPersistedGrantStore ).FullName;
			// As with the artifact store, the match is by exact full type name, and a match only
			// logs a message. It never fails startup.
			if( store.GetType().FullName == inMemoryStoreTypeName )
			{
				logger.LogInformation( "You are using the in-memory version of the SAML persisted grant store." +
				                       "This will store SAML messages in memory only. We recommend switching to a different store implementation in production." );
			}
		}
	}
}
