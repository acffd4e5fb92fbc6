// Stand-in for SimpleJSON: parses balance.json through System.Text.Json and walks it by name and index.
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        // The whole text as one node; malformed text throws, as Balance's try/catch expects.
        public static JSONNode Parse(string text)
        {
            using var doc = JsonDocument.Parse(text);
            return JSONNode.From(doc.RootElement.Clone());
        }
    }

    // One value of the document. A missing name or index (or a JSON null) reads as null.
    public class JSONNode
    {
        private readonly JsonElement _element;
        private JSONNode(JsonElement element) => _element = element;

        internal static JSONNode From(JsonElement element) =>
            element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? null : new JSONNode(element);

        public JSONNode this[string name] =>
            _element.ValueKind == JsonValueKind.Object && _element.TryGetProperty(name, out var child) ? From(child) : null;

        public JSONNode this[int index] =>
            _element.ValueKind == JsonValueKind.Array && index >= 0 && index < _element.GetArrayLength() ? From(_element[index]) : null;

        // A string's text, a number as written, true/false; an object or array gives "".
        public string Value => _element.ValueKind switch
        {
            JsonValueKind.String => _element.GetString(),
            JsonValueKind.Number => _element.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => "",
        };
    }
}
