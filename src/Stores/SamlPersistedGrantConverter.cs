/*
 * Reads and writes the abstract persisted grant type as JSON with a "$type" discriminator: Write
 * emits the short subtype name followed by every public property, and Read looks the discriminator
 * up and deserializes the whole object as the matching concrete type.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cydetra.Saml.Models;

namespace Cydetra.Saml.Stores
{
    public sealed class SamlPersistedGrantConverter : JsonConverter<SamlPersistedGrant>
    {
        private const string TypeProperty = "$type";

        /// <summary>
        /// Accepts both the short name and the assembly-qualified name for each subtype, matched
        /// case-sensitively; Write only ever produces the short forms.
        /// </summary>
        private static readonly Dictionary<string, Type> Map =
            new(StringComparer.Ordinal)
            {
                ["SamlArtifactPersistedGrant"] = typeof(SamlArtifactPersistedGrant),
                ["SamlRequestPersistedGrant"] = typeof(SamlRequestPersistedGrant),
                ["SamlSloPersistedGrant"] = typeof(SamlSloPersistedGrant),

                ["Cydetra.Saml.Models.SamlArtifactPersistedGrant, Cydetra.Saml.IdentityProvider"] = typeof(SamlArtifactPersistedGrant),
                ["Cydetra.Saml.Models.SamlRequestPersistedGrant, Cydetra.Saml.IdentityProvider"] = typeof(SamlRequestPersistedGrant),
                ["Cydetra.Saml.Models.SamlSloPersistedGrant, Cydetra.Saml.IdentityProvider"] = typeof(SamlSloPersistedGrant)
            };

        public override SamlPersistedGrant Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // The whole value is buffered so the discriminator can be found wherever it sits among
            // the properties.
            using var doc = JsonDocument.ParseValue(ref reader);

            if (!doc.RootElement.TryGetProperty(TypeProperty, out var typeProp) || typeProp.ValueKind != JsonValueKind.String)
            {
                throw new JsonException("Missing $type discriminator for SamlPersistedGrant.");
            }

            var discriminator = typeProp.GetString();

            // A discriminator absent from the map, such as a name differing only in case, fails
            // with JsonException instead of falling back to a default type.
            if (discriminator == null || !Map.TryGetValue(discriminator, out var concrete))
            {
                throw new JsonException($"Unrecognized $type discriminator '{discriminator}' for SamlPersistedGrant.");
            }

            // Deserializing to the concrete subtype does not re-enter this converter, because a
            // JsonConverter<T> by default handles only T itself.
            return (SamlPersistedGrant)JsonSerializer.Deserialize(doc.RootElement.GetRawText(), concrete, options);
        }

        public override void Write(Utf8JsonWriter writer, SamlPersistedGrant value, JsonSerializerOptions options)
        {
            var typeName = value switch
            {
                SamlArtifactPersistedGrant => nameof(SamlArtifactPersistedGrant),
                SamlRequestPersistedGrant => nameof(SamlRequestPersistedGrant),
                SamlSloPersistedGrant => nameof(SamlSloPersistedGrant),
                _ => throw new JsonException($"Unsupported SamlPersistedGrant subtype '{value.GetType()}'."),
            };

            writer.WriteStartObject();

            writer.WriteString(TypeProperty, typeName);

            // Each public instance property is serialized with its declared type, so a
            // SamlSloPersistedGrant comes out as {"$type":"SamlSloPersistedGrant", followed by its
            // properties in reflection order.
            foreach (var prop in value.GetType().GetProperties())
            {
                var propValue = prop.GetValue(value);
                writer.WritePropertyName(prop.Name);
                JsonSerializer.Serialize(writer, propValue, prop.PropertyType, options);
            }

            writer.WriteEndObject();
        }
    }
}
