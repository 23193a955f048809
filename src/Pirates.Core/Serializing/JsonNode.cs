using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MHLab.Patch.Core.Serializing
{
    /// <summary>
    /// A node of a JSON tree: an object, an array, a string or a bare literal (number, <c>true</c>, <c>false</c>, <c>null</c>).
    /// A key lookup on a node that is not an object answers <c>null</c>.
    /// </summary>
    public abstract class JsonNode
    {
        /// <summary>
        /// A miss gives null, so callers such as FromJson test HasKey before reading Value.
        /// </summary>
        public virtual JsonNode this[string key] => null;

        /// <summary>The text of a string or literal; empty for an object or array.</summary>
        public virtual string Value => string.Empty;

        public bool IsArray => this is JsonArray;

        public bool IsObject => this is JsonObject;

        public JsonArray AsArray => this as JsonArray;

        /// <summary>
        /// Always false outside JsonObject, so an array or string never reports a member.
        /// </summary>
        public virtual bool HasKey(string key) {
            return false;
        }

        public abstract void WriteToStringBuilder(StringBuilder sb, int indent, int indentStep, JsonTextMode mode);

        /// <summary>
        /// Writes <paramref name="items"/> between <paramref name="open"/> and <paramref name="close"/>, one a line;
        /// an item with a <c>null</c> key is written without a member name.
        /// </summary>
        protected static void WriteItems(
            StringBuilder sb,
            int indent,
            int indentStep,
            JsonTextMode mode,
            char open,
            char close,
            IEnumerable<KeyValuePair<string, JsonNode>> items) {
            sb.Append(open);
            // Tracks whether anything was written: the first item gets no comma, and an empty
            // container stays "{}" or "[]" on one line.
            var empty = true;
            foreach (var item in items) {
                // At indent 2 with step 2, each item starts on a new line after 4 spaces.
                sb.Append(empty ? "\n" : ",\n").Append(' ', indent + indentStep);
                if (item.Key != null) {
                    JsonString.WriteQuoted(sb, item.Key);
                    sb.Append(": ");
                }
                // Children get the deeper indent, so nested containers indent their own items one
                // step further.
                item.Value.WriteToStringBuilder(sb, indent + indentStep, indentStep, mode);
                empty = false;
            }
            if (!empty) {
                // The closing bracket goes back to the parent's indent.
                sb.Append('\n').Append(' ', indent);
            }
            sb.Append(close);
        }
    }

    public sealed class JsonObject : JsonNode
    {
        /// <summary>
        /// Dictionary gives no guaranteed enumeration order, so the written member order is not
        /// fixed.
        /// </summary>
        private readonly Dictionary<string, JsonNode> members = new Dictionary<string, JsonNode>();

        public override JsonNode this[string key] {
            get {
                JsonNode node;
                // A null key throws ArgumentNullException; any other miss gives null.
                return members.TryGetValue(key, out node) ? node : null;
            }
        }

        public override bool HasKey(string key) {
            return members.ContainsKey(key);
        }

        /// <summary>Adds the member, or replaces the one already under <paramref name="key"/>.</summary>
        public void Add(string key, JsonNode node) {
            // The last write wins, so a repeated name keeps only its last value.
            members[key] = node;
        }

        public override void WriteToStringBuilder(StringBuilder sb, int indent, int indentStep, JsonTextMode mode) {
            WriteItems(sb, indent, indentStep, mode, '{', '}', members);
        }
    }

    public sealed class JsonArray : JsonNode
    {
        private readonly List<JsonNode> items = new List<JsonNode>();

        /// <summary>
        /// An index outside 0..Count-1 throws ArgumentOutOfRangeException.
        /// </summary>
        public JsonNode this[int index] => items[index];

        public int Count => items.Count;

        public void Add(JsonNode node) {
            items.Add(node);
        }

        public override void WriteToStringBuilder(StringBuilder sb, int indent, int indentStep, JsonTextMode mode) {
            // Null keys make WriteItems leave out member names, so items are written bare.
            WriteItems(sb, indent, indentStep, mode, '[', ']', items.Select(item => new KeyValuePair<string, JsonNode>(null, item)));
        }
    }

    public sealed class JsonString : JsonNode
    {
        private readonly string value;

        public JsonString(string value) {
            // Null becomes empty, so a null value is written as "" and never as JSON null.
            this.value = value ?? string.Empty;
        }

        public override string Value => value;

        public override void WriteToStringBuilder(StringBuilder sb, int indent, int indentStep, JsonTextMode mode) {
            WriteQuoted(sb, value);
        }

        /// <summary>Writes <paramref name="text"/> as a JSON string: quote, backslash and control characters escaped.</summary>
        public static void WriteQuoted(StringBuilder sb, string text) {
            sb.Append('"');
            foreach (var c in text) {
                // E.g. the hash a\b is written as "a\\b".
                if (c == '"' || c == '\\') {
                    sb.Append('\\').Append(c);
                } else if (c < ' ') {
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                } else {
                    sb.Append(c);
                }
            }
            sb.Append('"');
        }
    }

    /// <summary>
    /// A bare literal, written without quotes as it stands: a number, or <c>true</c>, <c>false</c> or <c>null</c> as read.
    /// </summary>
    public sealed class JsonNumber : JsonNode
    {
        private readonly string text;

        /// <summary>
        /// The invariant culture keeps culture-specific minus signs and separators out of the text.
        /// </summary>
        public JsonNumber(long value) : this(value.ToString(CultureInfo.InvariantCulture)) {
        }

        public JsonNumber(string text) {
            // The text is written verbatim and unchecked, so it must already be a JSON literal; a
            // null text writes nothing.
            this.text = text;
        }

        public override string Value => text;

        public override void WriteToStringBuilder(StringBuilder sb, int indent, int indentStep, JsonTextMode mode) {
            sb.Append(text);
        }
    }
}
