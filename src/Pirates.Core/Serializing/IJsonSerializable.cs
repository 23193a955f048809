namespace MHLab.Patch.Core.Serializing
{
    /// <summary>
    /// A type that writes itself to a <see cref="JsonNode"/> tree and reads itself back from one.
    /// </summary>
    public interface IJsonSerializable
    {
        string ToJson();

        JsonNode ToJsonNode();

        /// <summary>
        /// JsonUtility.Parse calls this with the parsed root node.
        /// </summary>
        void FromJson(JsonNode node);
    }
}
