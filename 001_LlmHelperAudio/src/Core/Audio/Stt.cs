namespace LlmHelper.Core.Audio;

/// <summary>A transcription model with its price per minute of audio and whether it gives
/// timestamps.</summary>
public sealed record SttModelInfo(string Id, decimal UsdPerMinute, bool Timestamps);

/// <summary>A stretch of recognized speech, in seconds from the start of the piece sent.</summary>
public sealed record SttSegment(double Start, double End, string Text);

/// <summary>One piece of audio to transcribe (a 16 kHz mono WAV), with the model, an optional
/// language and a context hint.</summary>
public sealed record SttRequest(string Path, string Model, string? Language, string? Prompt);

/// <summary>What a provider heard in one piece: the text, and the timed segments where the model
/// gives them.</summary>
public sealed record SttResult(string Text, IReadOnlyList<SttSegment> Segments);
