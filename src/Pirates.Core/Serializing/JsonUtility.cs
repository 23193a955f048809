/*
 * Parses JSON text with System.Text.Json and copies the element tree into the project's own nodes,
 * then passes the root to the target's FromJson. The document is disposed once the copy ends.
 */
using System.Text.Json;

namespace MHLab.Patch.Core.Serializing
{
    public static class JsonUtility
    {
        /// <summary>
        /// Parses <paramref name="json"/> and hands its root node to <paramref name="target"/>.
        /// Malformed text throws a <see cref="JsonException"/>.
        /// </summary>
        public static void Parse(IJsonSerializable target, string json) {
            using (var document = JsonDocument.Parse(json)) {
                target.FromJson(ToNode(document.RootElement));
            }
        }

        private static JsonNode ToNode(JsonElement element) {
            switch (element.ValueKind) {
                case JsonValueKind.Object:
                    var obj = new JsonObject();
                    foreach (var member in element.EnumerateObject()) {
                        // A key that repeats in the text replaces the earlier member, so the last
                        // one wins.
                        obj.Add(member.Name, ToNode(member.Value));
                    }
                    return obj;
                case JsonValueKind.Array:
                    var array = new JsonArray();
                    foreach (var item in element.EnumerateArray()) {
                        array.Add(ToNode(item));
                    }
                    return array;
                case JsonValueKind.String:
                    return new JsonString(element.GetString());
                default:
                    // Numbers, true, false and null land here and keep their raw text, so 3 is
                    // read back with Value "3".
                    return new JsonNumber(element.GetRawText());
            }
        }
    }
}
