namespace LlmHelper.Audio;

/// <summary>How to export a project: mp3 or wav, and overrides of the project's gap and
/// normalization; a null output path means the project's exports folder.</summary>
public sealed record ExportOptions(
    string Format = "mp3",
    int? GapMs = null,
    bool? Normalize = null,
    string? OutputPath = null);

/// <summary>The file written and its length, or the problems that stopped it (no file).</summary>
public sealed record ExportResult(
    string? Path,
    double Seconds,
    IReadOnlyList<string> Problems);
