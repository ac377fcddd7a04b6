using System.Text.RegularExpressions;

namespace LlmHelper.Audio;

/// <summary>Disk layout: a flat folder tree under one data root.</summary>
public sealed class AudioPaths
{
    /// <summary>
    /// Resolved once, so a relative root is fixed against the current directory at construction
    /// time.
    /// </summary>
    public AudioPaths(string root) => this.Root = Path.GetFullPath(root);

    public string Root { get; }

    public string Cache => Path.Combine(this.Root, "cache");

    public string Projects => Path.Combine(this.Root, "projects");

    public string Splices => Path.Combine(this.Root, "splices");

    public string Voices => Path.Combine(this.Root, "voices");

    public string Transcripts => Path.Combine(this.Root, "transcripts");

    public string SpendLedger => Path.Combine(this.Root, "spend.jsonl");

    public string SettingsFile => Path.Combine(this.Root, "settings.json");

    /// <summary>Filesystem-safe project path: caller names are whitelisted to letters, digits, spaces and `_-.`.</summary>
    public string ProjectFolder(string name)
    {
        if (!IsValidProjectName(name))
            throw new ArgumentException($"Project name '{name}' must start with a letter or digit and use only letters, digits, spaces, '_', '-' or '.' (max 80).", nameof(name));
        return Path.Combine(this.Projects, name.Trim());
    }

    /// <summary>
    /// The name is trimmed before matching, so surrounding spaces pass and are dropped later. ".."
    /// is rejected anywhere, e.g. "a..b", even though the pattern allows dots.
    /// </summary>
    public static bool IsValidProjectName(string? name) =>
        name is not null && SafeName.IsMatch(name.Trim()) && !name.Contains("..", StringComparison.Ordinal);

    /// <summary>Best-effort atomic write — a process kill mid-write must leave the old file. Unique temp per call to avoid
    /// races from adjacent settings writes.</summary>
    public static void WriteAllTextAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file sits beside the target, e.g. "settings.json.1a2b3c4d.tmp", so the move
        // stays on one volume.
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        File.WriteAllText(temp, text);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// A letter or digit first, then up to 79 more characters, for 80 at most. No slash or
    /// backslash, so a name stays one folder deep.
    /// </summary>
    private static readonly Regex SafeName = new(@"^[A-Za-z0-9][A-Za-z0-9 _.\-]{0,79}$", RegexOptions.Compiled);

    public static AudioPaths Default { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "LlmHelper", "Audio"));
}
