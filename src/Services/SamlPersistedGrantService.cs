/*
 * Saves and restores SAML state as persisted grants in a grant store. Validated requests go under
 * a fresh random key, artifact messages under a key derived from the artifact, and iterative
 * single logout data under the relay state. Stored requests are rebuilt into ValidatedSamlMessage
 * objects on retrieval, with the client and service provider looked up again from their stores
 * rather than saved. Lookups return null when the key is blank, nothing is stored, or the stored
 * grant is of another kind, so callers get null rather than an exception.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.IdentityModel.Tokens.Saml2;
using Cydetra.IdentityModel.Metadata;
using Cydetra.Saml.Extensions;
using Cydetra.Saml.Models;
using Cydetra.Saml.Stores;
using Cydetra.Saml.Validation;

namespace Cydetra.Saml.Services
{
    /// <inheritdoc />
    public class SamlPersistedGrantService : ISamlPersistedGrantService
    {
        private readonly ISamlPersistedGrantStore persistedGrantStore;
        private readonly ISamlClientStore clientStore;
        private readonly IServiceProviderStore serviceProviderStore;
        /// <summary>
        /// Supplies the current time from which each new grant's creation time and expiration are
        /// computed.
        /// </summary>
        private readonly IDateTimeService dateTimeService;

        /// <summary>
        /// Initializes a new instance of the <see cref="SamlPersistedGrantService"/> class.
        /// </summary>
        public SamlPersistedGrantService(ISamlPersistedGrantStore persistedGrantStore, ISamlClientStore clientStore, IServiceProviderStore serviceProviderStore, IDateTimeService dateTimeService)
        {
            this.persistedGrantStore = persistedGrantStore ?? throw new ArgumentNullException(nameof(persistedGrantStore));
            this.clientStore = clientStore ?? throw new ArgumentNullException(nameof(clientStore));
            this.serviceProviderStore = serviceProviderStore ?? throw new ArgumentNullException(nameof(serviceProviderStore));
            this.dateTimeService = dateTimeService ?? throw new ArgumentNullException(nameof(dateTimeService));
        }

        /// <inheritdoc />
        public async Task<ValidatedSamlMessage> GetRequest(string key)
        {
            // Any grant type may be stored under a key, so the type check below filters out
            // artifact or SLO grants that share the same key space.
            var persistedGrant = await persistedGrantStore.Get(key);
            if (persistedGrant == null)
            {
                return null;
            }

            if (!(persistedGrant is SamlRequestPersistedGrant requestPersistedGrant))
            {
                return null;
            }

            var parameterCollection = new System.Collections.Specialized.NameValueCollection();
            // A grant saved without parameters yields an empty Raw collection rather than null.
            var requestParameters = requestPersistedGrant.Parameters ?? new System.Collections.Generic.Dictionary<string, string>();
            foreach (var p in requestParameters)
            {
                parameterCollection.Add(p.Key, p.Value);
            }

            SamlClient client = null;
            ServiceProvider serviceProvider = null;
            // The client and provider are fetched fresh from their stores on each call. A grant
            // without an entity ID leaves both null.
            if (!string.IsNullOrEmpty(requestPersistedGrant.EntityId))
            {
                client = await clientStore.FindClientById(requestPersistedGrant.EntityId);
                serviceProvider = await serviceProviderStore.FindServiceProviderByEntityId(requestPersistedGrant.EntityId);
            }

            Saml2Subject requestedSubject = null;
            // A requested subject is rebuilt only when a non-blank name ID was stored.
            if (!string.IsNullOrWhiteSpace(requestPersistedGrant.RequestedSubject?.NameId))
            {
                var nameIdentifier = new Saml2NameIdentifier(requestPersistedGrant.RequestedSubject.NameId);
                // A format is attached only if it is a well-formed absolute URI. A blank or
                // relative format is dropped, and the name ID then has no format.
                if (Uri.IsWellFormedUriString(requestPersistedGrant.RequestedSubject.NameIdFormat, UriKind.Absolute))
                {
                    nameIdentifier.Format = new Uri(requestPersistedGrant.RequestedSubject.NameIdFormat);
                }

                requestedSubject = new Saml2Subject(nameIdentifier);
            }

            // Only the ID and issuer of the original request are restored into Message. The rest
            // is carried by Raw, RawUrl and the other fields copied from the grant.
            return new ValidatedSamlMessage
            {
                Message = new SamlRequest
                {
                    Id = new Saml2Id(requestPersistedGrant.RequestId),
                    Issuer = new EntityId(requestPersistedGrant.EntityId)
                },
                RelayState = requestPersistedGrant.RelayState,
                BindingType = requestPersistedGrant.BindingType,
                Raw = parameterCollection,
                RawUrl = requestPersistedGrant.RawUrl,
                EntityId = requestPersistedGrant.EntityId,
                ResponseDestination = requestPersistedGrant.ResponseDestination,
                Client = client,
                ServiceProvider = serviceProvider,
                RequestedSubject = requestedSubject
            };
        }

        /// <inheritdoc />
        public async Task<string> StoreRequest(ValidatedSamlMessage request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // Example: a request stored at 10:00 UTC gets a grant that expires at 16:00 UTC, six
            // hours later.
            var timestamp = dateTimeService.GetCurrentUtcDateTime();
            // The key is random, so each call stores a new grant even when the same request is
            // stored twice.
            var persistedGrant = new SamlRequestPersistedGrant(request)
            {
                Key = GenerateRandomKey(),
                CreationTime = timestamp.UtcDateTime,
                Expiration = timestamp.UtcDateTime.AddHours(6)
            };

            await this.persistedGrantStore.Store(persistedGrant);

            return persistedGrant.Key;
        }

        /// <inheritdoc />
        public async Task<SamlArtifactData> GetArtifact(string artifact)
        {
            if (string.IsNullOrWhiteSpace(artifact))
            {
                return null;
            }

            // Artifacts are kept under GenerateArtifactKey(artifact) rather than the artifact
            // itself. Store, Get and Remove must all derive the key the same way to reach the same
            // entry.
            var grant = await this.persistedGrantStore.Get(GenerateArtifactKey(artifact));
            if (grant == null)
            {
                return null;
            }

            if (!(grant is SamlArtifactPersistedGrant persistedGrant))
            {
                return null;
            }

            // A new SamlArtifactData is built from the grant's fields, so callers never receive
            // the grant object itself.
            return new SamlArtifactData
            {
                EntityId = persistedGrant.EntityId,
                Message = persistedGrant.Message,
                MessageType = persistedGrant.MessageType,
                CreationTime = persistedGrant.CreationTime,
                Expiration = persistedGrant.Expiration
            };
        }

        /// <inheritdoc />
        public async Task StoreArtifact(string artifact, SamlArtifactData artifactData)
        {
            if (string.IsNullOrWhiteSpace(artifact))
            {
                throw new ArgumentNullException(nameof(artifact));
            }

            if (artifactData == null)
            {
                throw new ArgumentNullException(nameof(artifactData));
            }

            // The constructor rejects a blank key and copies the message, message type, entity ID
            // and both timestamps from artifactData.
            var persistedGrant = new SamlArtifactPersistedGrant(GenerateArtifactKey(artifact), artifactData);

            await this.persistedGrantStore.Store(persistedGrant);
        }

        /// <inheritdoc />
        public Task RemoveArtifact(string artifact)
        {
            if (string.IsNullOrWhiteSpace(artifact))
            {
                throw new ArgumentNullException(nameof(artifact));
            }

            // Removal uses the same derived key as storing and reading.
            return this.persistedGrantStore.Remove(GenerateArtifactKey(artifact));
        }

        /// <inheritdoc />
        public async Task StoreSloData(string relayState, SamlIterativeSloData sloData)
        {
            if (string.IsNullOrWhiteSpace(relayState))
            {
                throw new ArgumentNullException(nameof(relayState));
            }

            if (sloData == null)
            {
                throw new ArgumentNullException(nameof(sloData));
            }

            // The relay state is the key, so every step of one iterative logout reads and writes a
            // single grant.
            var grant = await this.persistedGrantStore.Get(relayState);
            var sloGrant = grant as SamlSloPersistedGrant;
            // An existing SLO grant is updated with the new data and stored again under the same
            // key. A grant of any other type under this key falls through, and a new SLO grant is
            // stored instead.
            if (sloGrant != null)
            {
                sloGrant.Update(sloData);
                await this.persistedGrantStore.Store(sloGrant);
                return;
            }

            // New SLO grants live 30 minutes; for example, one created at 10:00 expires at 10:30.
            // The entity ID falls back to an empty string when no requesting provider is given.
            var timestamp = dateTimeService.GetCurrentUtcDateTime();
            var newGrant = new SamlSloPersistedGrant(sloData)
            {
                Key = relayState,
                CreationTime = timestamp.DateTime,
                Expiration = timestamp.DateTime.AddMinutes(30),
                EntityId = sloData.RequestingServiceProvider ?? ""
            };
            await this.persistedGrantStore.Store(newGrant);
        }

        /// <inheritdoc />
        public async Task<SamlIterativeSloData> GetSloData(string relayState)
        {
            if (string.IsNullOrWhiteSpace(relayState))
            {
                return null;
            }

            var grant = await this.persistedGrantStore.Get(relayState);
            var sloGrant = grant as SamlSloPersistedGrant;

            // Returns null for a missing grant or a grant of another type, just as for a blank
            // relay state.
            return sloGrant?.SloData;
        }

        /// <summary>
        /// Internal virtual, so a subclass in the same assembly can change how artifact keys are
        /// derived. value must be non-null; the public callers ensure this by rejecting blank input
        /// first.
        /// </summary>
        internal virtual string GenerateArtifactKey(string value)
        {
            return value.CreateSha256Hash();
        }

        /// <summary>
        /// 25 random bytes give 200 bits, and Base64url encoding without padding turns them into 34
        /// characters, the length of every key StoreRequest returns.
        /// </summary>
        internal virtual string GenerateRandomKey()
        {
            return Base64UrlTextEncoder.Encode(SamlCryptoRandom.CreateRandomBytes(25));
        }
    }
}
