namespace LlmHelper.Core.Audio;

/// <summary>One line to voice: who says it (provider, model, voice), how (style, speed) and in
/// which language. An empty model means the provider's default.</summary>
public sealed record TtsRequest(
    string Provider,
    string? Model,
    string Voice,
    string Text,
    string? Language = null,
    string? Style = null,
    double? Speed = null);

/// <summary>Synthesized speech: signed 16-bit little-endian mono PCM at <paramref name="SampleRate"/>.</summary>
public sealed record TtsResult(byte[] Pcm16, int SampleRate);

/// <summary>A voice a provider offers; <see cref="Styles"/> lists the speaking styles it takes
/// (Azure), empty where any acting note goes or none does.</summary>
public sealed record TtsVoice(
    string Id,
    string DisplayName,
    string? Language,
    string? Gender,
    IReadOnlyList<string> Styles);

/// <summary>A model with its published price (per million characters, or per minute of audio),
/// whether it takes a style and a speed, and the longest text one request takes.</summary>
public sealed record TtsModelInfo(
    string Id,
    decimal UsdPerMillionChars,
    decimal UsdPerMinute,
    bool TakesStyle,
    bool TakesSpeed,
    int? MaxChars);
