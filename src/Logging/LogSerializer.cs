using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cydetra.Saml.Logging
{
    /// <summary>
    /// Writes log objects as indented JSON, leaving out what is null so only known values show.
    /// </summary>
    internal static class LogSerializer
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Serialises by the runtime type of logObject, so every property of the log class is written.
        /// </summary>
        public static string Serialize(object logObject)
        {
            return JsonSerializer.Serialize(logObject, Options);
        }
    }
}
