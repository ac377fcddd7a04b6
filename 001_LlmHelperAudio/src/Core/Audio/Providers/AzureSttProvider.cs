using System.Text.Json;

namespace LlmHelper.Core.Audio.Providers;

/// <summary>Azure Speech's REST speech-to-text for short audio (up to 60 seconds a request), with
/// each piece's timing from the offset and duration it answers (100-ns ticks).</summary>
public sealed class AzureSttProvider(HttpClient http, Func<CancellationToken, Task<AzureSpeechCredentials?>> credentialsSource) : ISttProvider
{
    public string Id => "azure";

    public string DefaultModel => "standard";

    /// <summary>Standard real-time recognition at the published $1 an hour.</summary>
    public IReadOnlyList<SttModelInfo> Models { get; } = [new("standard", 0.016667m, true)];

    public TimeSpan MaxChunk => TimeSpan.FromSeconds(60);

    public async Task<bool> HasCredentialsAsync(CancellationToken ct)
        => await credentialsSource(ct).ConfigureAwait(false) is not null;

    public async Task<SttResult> TranscribeAsync(SttRequest request, CancellationToken ct)
    {
        var credentials = await credentialsSource(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("No Azure Speech key.");
        var language = Uri.EscapeDataString(string.IsNullOrWhiteSpace(request.Language) ? "en-US" : request.Language.Trim());
        using var message = new HttpRequestMessage(HttpMethod.Post, ServiceEndpoints.Azure(credentials.Region, "stt",
            $"speech/recognition/conversation/cognitiveservices/v1?language={language}&format=detailed"))
        {
            Content = new ByteArrayContent(await File.ReadAllBytesAsync(request.Path, ct).ConfigureAwait(false)),
        };
        message.Content.Headers.TryAddWithoutValidation("Content-Type", "audio/wav; codecs=audio/pcm; samplerate=16000");
        message.Headers.Add("Ocp-Apim-Subscription-Key", credentials.Key);
        using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
        await ServiceEndpoints.EnsureSuccessAsync(response, "Azure Speech", ct).ConfigureAwait(false);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var root = json.RootElement;
        var status = root.GetProperty("RecognitionStatus").GetString();
        if (status is "NoMatch" or "InitialSilenceTimeout")
        {
            return new SttResult(string.Empty, []);
        }
        if (status != "Success")
        {
            throw new InvalidOperationException($"Azure Speech couldn't recognize the audio: {status}.");
        }
        var text = root.GetProperty("DisplayText").GetString() ?? string.Empty;
        var start = root.GetProperty("Offset").GetInt64() / 1e7;
        var end = start + root.GetProperty("Duration").GetInt64() / 1e7;
        return new SttResult(text, text.Length == 0 ? [] : [new SttSegment(start, end, text)]);
    }
}
