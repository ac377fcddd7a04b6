namespace LlmHelper.Core.Audio.Providers;

/// <summary>A speech-to-text service: its models and prices, the longest piece it takes in one
/// request, and the transcription of one such piece.</summary>
public interface ISttProvider
{
    /// <summary>The rate pieces are sent at: 16 kHz mono WAV.</summary>
    const int SampleRate = 16000;

    /// <summary>The id the transcribe tool names ("openai", "azure", "localwhisper").</summary>
    string Id { get; }

    string DefaultModel { get; }

    IReadOnlyList<SttModelInfo> Models { get; }

    TimeSpan MaxChunk { get; }

    /// <summary>Asks the key source only: no network, no cost.</summary>
    Task<bool> HasCredentialsAsync(CancellationToken ct);

    Task<SttResult> TranscribeAsync(SttRequest request, CancellationToken ct);
}
