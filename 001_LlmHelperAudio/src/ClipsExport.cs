using System.Text.Json;
using System.Text.Json.Serialization;

namespace LlmHelper.Audio;

/// <summary>
/// Manifest for a clips export; TotalSeconds is stored alongside the clips rather than computed, so
/// it must be kept in step with them.
/// </summary>
public sealed record ClipsManifest(
    string Project,
    string Format,
    int SampleRate,
    double TotalSeconds,
    IReadOnlyList<ClipEntry> Clips);

/// <summary>
/// Result of a clips export: the target folder, the manifest as JSON and CSV, the clips,
/// their total length, and any problems noted along the way.
/// </summary>
public sealed record ClipsExportResult(
    string Folder,
    string ManifestJson,
    string ManifestCsv,
    IReadOnlyList<ClipEntry> Clips,
    double TotalSeconds,
    IReadOnlyList<string> Problems);
