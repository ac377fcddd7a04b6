namespace LlmHelper.Audio;

/// <summary> Transcription result. </summary>
public sealed record TranscriptionResult(
    string Source,
    string Provider,
    string Model,
    double Seconds,
    decimal EstimatedUsd,
    decimal CostUsd,
    string Text,
    IReadOnlyList<LlmHelper.Core.Audio.SttSegment> Segments,
    string TxtPath,
    string SrtPath,
    string JsonPath,
    string? Refused,
    IReadOnlyList<string>? Problems);

/// <summary> Entry in the list of saved transcripts. </summary>
public sealed record TranscriptSummary(string JsonPath, string Source, string Provider, string Model, double Seconds, DateTime CreatedLocal, string Preview);
