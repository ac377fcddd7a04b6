/*
 * Keeps each named audio project as a folder under the projects directory, holding script.txt,
 * project.json and empty assets and exports subfolders. Names go through AudioPaths.ProjectFolder,
 * which throws on unsafe names, and writes use the temp-then-move helper. Save ends by calling
 * Load, so callers get back what is on disk.
 */
using System.Text.Json;
using LlmHelper.Core.Audio;

namespace LlmHelper.Audio;

/// <summary>project.json next to script.txt on disk.</summary>
public sealed record AudioProject(string Name, string Folder, string Script, AudioProjectSettings Settings)
{
    public string ScriptPath => Path.Combine(this.Folder, "script.txt");

    public string AssetsFolder => Path.Combine(this.Folder, "assets");

    public string ExportsFolder => Path.Combine(this.Folder, "exports");
}

public sealed class AudioProjectStore
{
    private readonly AudioPaths paths;

    public AudioProjectStore(AudioPaths paths) => this.paths = paths;

    public IReadOnlyList<string> List()
    {
        if (!Directory.Exists(this.paths.Projects)) return [];
        // Newest-modified folders come first, and the bare folder names are returned without
        // checking them against the project-name rules.
        return Directory.GetDirectories(this.paths.Projects)
            .Select(d => new DirectoryInfo(d))
            .OrderByDescending(d => d.LastWriteTimeUtc)
            .Select(d => d.Name)
            .ToList();
    }

    /// <summary>
    /// The name is validated first, so an invalid name yields false rather than the exception
    /// ProjectFolder would throw.
    /// </summary>
    public bool Exists(string name) => AudioPaths.IsValidProjectName(name) && Directory.Exists(this.paths.ProjectFolder(name));

    public AudioProject Load(string name)
    {
        var folder = this.paths.ProjectFolder(name);
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException($"No audio project '{name}'. Existing: {string.Join(", ", this.List())}");
        var scriptPath = Path.Combine(folder, "script.txt");
        var metaPath = Path.Combine(folder, "project.json");
        var script = File.Exists(scriptPath) ? File.ReadAllText(scriptPath) : string.Empty;
        // A missing script.txt gives an empty script, and a missing project.json, or one holding a
        // JSON null, gives default settings.
        var settings = File.Exists(metaPath)
            ? JsonSerializer.Deserialize<AudioProjectSettings>(File.ReadAllText(metaPath), AudioSettings.Json) ?? new AudioProjectSettings()
            : new AudioProjectSettings();
        // The trimmed name matches the trimmed folder name ProjectFolder built.
        return new AudioProject(name.Trim(), folder, script, settings);
    }

    /// <summary>Writes only the parts the caller gave; `null` script means "leave the file untouched" so the UI can
    /// save settings without clobbering an unsaved editor buffer.</summary>
    public AudioProject Save(string name, string? script, AudioProjectSettings? settings)
    {
        var folder = this.paths.ProjectFolder(name);
        Directory.CreateDirectory(Path.Combine(folder, "assets"));
        Directory.CreateDirectory(Path.Combine(folder, "exports"));
        if (script is not null) AudioPaths.WriteAllTextAtomic(Path.Combine(folder, "script.txt"), script);
        else if (!File.Exists(Path.Combine(folder, "script.txt"))) AudioPaths.WriteAllTextAtomic(Path.Combine(folder, "script.txt"), string.Empty);
        // Null settings leave an existing project.json as it is, and write defaults only when the
        // file is absent.
        if (settings is not null || !File.Exists(Path.Combine(folder, "project.json")))
            AudioPaths.WriteAllTextAtomic(Path.Combine(folder, "project.json"), JsonSerializer.Serialize(settings ?? new AudioProjectSettings(), AudioSettings.Json));
        // Reloading picks up the on-disk script even when the caller passed null.
        return this.Load(name);
    }
}
