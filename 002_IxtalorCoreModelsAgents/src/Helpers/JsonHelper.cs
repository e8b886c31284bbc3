/*
 * Builds System.Text.Json elements and documents from objects or text, and merges two JSON objects
 * so that source values win conflicts. Each element is cloned so it stays usable after the
 * document it came from is disposed. Merge first checks its inputs. The recursive MergeObjects
 * then writes the result through a Utf8JsonWriter into a byte buffer, and that buffer is parsed
 * into a new document.
 */
using System;
using System.Buffers;
using System.Text;
using System.Text.Json;

namespace Ixtalor.Core.Models.Agents.Helpers
{
    public static class JsonHelper
    {
        public static readonly JsonSerializerOptions CamelCaseOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        /// <summary>
        /// Serializing a bare object gives {}, so this is an empty JSON object element, built once
        /// when the type initializes.
        /// </summary>
        public static readonly JsonElement EmptyObject = ElementFromObject(new object());

        public static JsonDocument DocumentFromObject(object value, JsonSerializerOptions? options = null)
        {
            return JsonDocument.Parse(JsonSerializer.Serialize(value, options));
        }

        public static JsonElement ElementFromObject(object value, JsonSerializerOptions? options = null)
        {
            using var document = DocumentFromObject(value, options);
            // The clone copies the root out of the document's pooled memory, which the using
            // statement releases on return.
            return document.RootElement.Clone();
        }

        public static JsonElement Parse(string json)
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.Clone();
        }

        /// <summary>
        /// Сливает два JsonDocument с приоритетом разрешения конфликтов,
        /// определенным аргументами сравнения
        /// </summary>
        public static JsonDocument? Merge(JsonDocument? source, JsonDocument? destination)
        {
            // When one side is missing, the other document is returned unchanged. When both are
            // null, the result is null.
            if (source == null)
            {
                return destination;
            }

            if (destination == null)
            {
                return source;
            }

            var root = source.RootElement;
            var destinationRoot = destination.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                // кидать тут исключение не нужно, должен быть ошибка валидации, которая явно говорит что тип переменной не Object.
                return source;
            }

            if (root.ValueKind != destinationRoot.ValueKind)
            {
                return source;
            }

            var buffer = new ArrayBufferWriter<byte>();
            // The writer is disposed before the buffer is read, so all of its output has been
            // flushed into the buffer.
            using (var jsonWriter = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
            {
                MergeObjects(jsonWriter, root, destinationRoot);
            }

            return JsonDocument.Parse(Encoding.UTF8.GetString(buffer.WrittenSpan));
        }

        /// <summary>
        /// Writes the destination properties first, in destination order, and then the source-only
        /// properties. For a shared name, a non-null source value wins, two objects are merged
        /// recursively, and a null source value keeps the destination value. Example: source
        /// {a:1,b:null,c:{x:2},d:4} with destination {a:0,b:5,c:{x:1,y:3}} gives
        /// {a:1,b:5,c:{x:2,y:3},d:4}.
        /// </summary>
        static void MergeObjects(Utf8JsonWriter jsonWriter, in JsonElement src, in JsonElement dst)
        {
            jsonWriter.WriteStartObject();

            foreach (var property in dst.EnumerateObject())
            {
                var propertyName = property.Name;
                if (src.TryGetProperty(propertyName, out var sourceElement))
                {
                    var sourceKind = sourceElement.ValueKind;

                    if (sourceKind != JsonValueKind.Null)
                    {
                        jsonWriter.WritePropertyName(propertyName);

                        var destinationElement = property.Value;
                        var destinationKind = destinationElement.ValueKind;

                        // Source arrays and scalars replace the destination value outright, so
                        // arrays are never concatenated.
                        if (sourceKind == JsonValueKind.Object && destinationKind == JsonValueKind.Object)
                        {
                            MergeObjects(jsonWriter, sourceElement, destinationElement);
                            continue;
                        }

                        sourceElement.WriteTo(jsonWriter);
                        continue;
                    }
                }

                property.WriteTo(jsonWriter);
            }

            foreach (var property in src.EnumerateObject())
            {
                // Source-only properties are copied even when their value is null, because the
                // null check above applies only to shared names.
                if (!dst.TryGetProperty(property.Name, out _))
                {
                    property.WriteTo(jsonWriter);
                }
            }

            jsonWriter.WriteEndObject();
        }
    }
}
