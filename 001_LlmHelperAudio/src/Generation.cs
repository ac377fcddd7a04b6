using System.Text.Json;
using LlmHelper.Core;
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
