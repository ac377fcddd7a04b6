using System.Reflection;

namespace LlmHelper.Audio.Mcp;

/// <summary>The scripting guide, shipped inside the assembly and served as the MCP tool get_guide.</summary>
internal static class Guide
{
    /// <summary>
    /// The resource name is namespace plus file name. Renaming the namespace or moving Guide.md
    /// breaks the lookup, and the exception then surfaces when Text is first used.
    /// </summary>
    private static string Load()
    {
        using Stream stream = typeof(Guide).Assembly.GetManifestResourceStream("LlmHelper.Audio.Mcp.Guide.md")
            ?? throw new InvalidOperationException("Guide.md resource missing.");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Read once and kept for the life of the process.
    /// </summary>
    public static string Text { get; } = Load();
}
