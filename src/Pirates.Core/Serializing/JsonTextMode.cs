namespace MHLab.Patch.Core.Serializing
{
    /// <summary>
    /// How <see cref="JsonNode.WriteToStringBuilder"/> lays out the text.
    /// </summary>
    public enum JsonTextMode
    {
        /// <summary>One member or item a line, nested levels indented.</summary>
        Indent,
    }
}
