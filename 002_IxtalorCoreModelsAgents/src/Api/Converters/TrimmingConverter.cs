/*
 * Trims leading and trailing whitespace from JSON string values, both when reading and when
 * writing, and leaves null as null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixtalor.Core.Models.Agents.Api.Converters
{
    public class TrimmingConverter : JsonConverter<string?>
    {
        /// <summary>
        /// For example, " main " is read as "main".
        /// </summary>
        public override string? Read(
            ref Utf8JsonReader reader,
            System.Type typeToConvert,
            JsonSerializerOptions options) => reader.GetString()?.Trim();

        public override void Write(
            Utf8JsonWriter writer,
            string? value,
            JsonSerializerOptions options)
        {
            writer.WriteStringValue(value?.Trim());
        }
    }
}
