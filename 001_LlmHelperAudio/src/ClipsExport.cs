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

/// <summary>How to export clips: wav or mp3, overrides of the project's gap and normalization, and
/// the folder (null: a new clips folder under the project's exports).</summary>
public sealed record ClipsExportOptions(
    string Format = "wav",
    int? GapMs = null,
    bool? Normalize = null,
    string? OutputFolder = null);

/// <summary>
/// One clip of a clips export: its file (none for silence), length, where it starts when played back
/// to back, the gap after it, what it says, and where its sound starts and ends within the clip.
/// </summary>
public sealed record ClipEntry(
    int Index,
    string? File,
    string Kind,
    string? Speaker,
    double Seconds,
    double StartSeconds,
    double GapAfterSeconds,
    string? Text,
    double? SpeechStartSeconds,
    double? SpeechEndSeconds);
