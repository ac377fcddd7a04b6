using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace LlmHelper.Audio;

/// <summary>
/// Per-segment plan entry; Errors lists problems that block generation, Notes only inform, and
/// CachePath stays null unless a cached file is known.
/// </summary>
public sealed record SegmentReport(
    int Index,
    int Line,
    string Kind,
    string Speaker,
    string Provider,
    string Model,
    string Voice,
    int Chars,
    bool Cached,
    decimal EstimateUsd,
    double? Seconds,
    string File,
    string Preview,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Notes,
    string? CachePath = null);

public sealed record ScriptReport(
    string Project,
    IReadOnlyList<SegmentReport> Segments,
    int Blocked,
    int Uncached,
    decimal UncachedEstimateUsd,
    double CachedSeconds);

/// <summary>
/// Segments null means every segment; Regenerate ignores cached audio, and MaxCostUsd null sets no
/// spending limit.
/// </summary>
public sealed record GenerateOptions(
    AudioOrigin Origin,
    decimal? MaxCostUsd = null,
    IReadOnlyCollection<int>? Segments = null,
    bool Regenerate = false);

public sealed record GeneratedSegment(
    int Index,
    string Status,
    double? Seconds,
    decimal CostUsd,
    string? Error);

/// <summary>Who asked: the app's own window, or an assistant over MCP (which the daily cap
/// governs).</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AudioOrigin>))]
public enum AudioOrigin
{
    Window,
    Mcp,
}

/// <summary>
/// What a generate run did: a row per speech segment, the estimate that passed the caps, what was
/// spent, why it was refused (nothing sent) if it was, and today's MCP spend against the cap.
/// </summary>
public sealed record GenerateResult(
    string Project,
    IReadOnlyList<GeneratedSegment> Segments,
    decimal EstimateUsd,
    decimal SpentUsd,
    string? Refused,
    decimal TodayMcpUsd,
    decimal DailyCapUsd,
    bool Cancelled);

/// <summary>A voice preview: the WAV to listen to, whether it came from the cache, its cost, or
/// why there is none.</summary>
public sealed record VoicePreviewResult(
    string? Path,
    bool Cached,
    decimal CostUsd,
    string? Refused,
    string? Error);
