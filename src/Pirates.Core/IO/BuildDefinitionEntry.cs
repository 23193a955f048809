using System;
using System.Globalization;
using System.IO;
using MHLab.Patch.Core.Serializing;

namespace MHLab.Patch.Core.IO
{
    /// <summary>
    /// One file of a build definition: where it goes, what it holds (hash, size) and its last write time and attributes.
    /// </summary>
    public sealed class BuildDefinitionEntry
    {
        public string RelativePath { get; set; }
        public string Hash { get; set; }
        public long Size { get; set; }
        public DateTime LastWriting { get; set; }
        public FileAttributes Attributes { get; set; }

        public JsonNode ToJsonNode() {
            var node = new JsonObject();
            node.Add("RelativePath", new JsonString(RelativePath));
            node.Add("Hash", new JsonString(Hash));
            node.Add("Size", new JsonNumber(Size));
            // The "O" format keeps full ticks and the Kind, so FromJson's RoundtripKind parse
            // gives back the same instant, with a UTC time staying UTC.
            node.Add("LastWriting", new JsonString(LastWriting.ToString("O", CultureInfo.InvariantCulture)));
            // Stored as the numeric flag value, e.g. ReadOnly | Hidden as 3.
            node.Add("Attributes", new JsonNumber((long)Attributes));
            return node;
        }

        /// <summary>
        /// Reads a row written by <see cref="ToJsonNode"/>; a missing member keeps its default.
        /// </summary>
        public void FromJson(JsonNode node) {
            // A missing path or hash reads back as an empty string, never null.
            RelativePath = Read(node, "RelativePath");
            Hash = Read(node, "Hash");
            if (node.HasKey("Size")) {
                // A non-integer literal such as 1.5 or true makes this throw; nothing here catches
                // it.
                Size = long.Parse(node["Size"].Value, CultureInfo.InvariantCulture);
            }
            if (node.HasKey("LastWriting")) {
                LastWriting = DateTime.Parse(node["LastWriting"].Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (node.HasKey("Attributes")) {
                Attributes = (FileAttributes)long.Parse(node["Attributes"].Value, CultureInfo.InvariantCulture);
            }
        }

        private static string Read(JsonNode node, string key) {
            return node.HasKey(key) ? node[key].Value : string.Empty;
        }
    }
}
