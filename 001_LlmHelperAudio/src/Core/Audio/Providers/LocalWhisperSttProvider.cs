namespace LlmHelper.Core.Audio.Providers;

/// <summary>A whisper server on the local network with an OpenAI-compatible transcription endpoint
/// at settings.json's localWhisperBaseUrl (read at each call). Free, and needs no key.</summary>
public sealed class LocalWhisperSttProvider(HttpClient http, Func<string> baseUrlSource) : ISttProvider
{
    public string Id => "localwhisper";

    public string DefaultModel => "whisper-1";

    public IReadOnlyList<SttModelInfo> Models { get; } = [new("whisper-1", 0m, true)];

    public TimeSpan MaxChunk => TimeSpan.FromMinutes(10);

    public Task<bool> HasCredentialsAsync(CancellationToken ct)
        => Task.FromResult(!string.IsNullOrWhiteSpace(baseUrlSource()));

    public Task<SttResult> TranscribeAsync(SttRequest request, CancellationToken ct)
        => OpenAiSttProvider.PostAsync(http, new Uri($"{baseUrlSource().Trim().TrimEnd('/')}/v1/audio/transcriptions"),
            null, request, timestamps: true, "The local whisper server", ct);
}
