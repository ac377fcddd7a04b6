using LlmHelper.Core.Audio;
using LlmHelper.Data;

namespace LlmHelper.Audio;

/// <summary>
/// Transcription options.
/// </summary>
public sealed record TranscribeOptions(
    string Provider,
    string? Model = null,
    string? Language = null,
    string? Prompt = null,
    AudioOrigin Origin = AudioOrigin.Window,
    decimal? MaxCostUsd = null);
