/*
 * Voices text through OpenAI's speech endpoint. SynthesizeAsync resolves the key and the model,
 * then builds a JSON body that adds instructions or a speed only where the model's TtsModelInfo
 * says it takes them. It posts the body and returns the raw response bytes as 24 kHz PCM. Voice
 * lists come from the two fixed tables, chosen by the model's name. Validation and pricing are
 * handed to TtsModels with this provider as the model source.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace LlmHelper.Core.Audio.Providers;

/// <summary>OpenAI's speech endpoint (POST /audio/speech), asked for 24 kHz 16-bit PCM. OpenAI
/// serves no voice list, so the voices are this provider's own table.</summary>
public sealed class OpenAiTtsProvider(HttpClient http, Func<CancellationToken, Task<string?>> keySource) : ITtsProvider
{
    /// <summary>
    /// Offered for every model, the tts-1 family included.
    /// </summary>
    private static readonly string[] ClassicVoices = ["alloy", "ash", "coral", "echo", "fable", "onyx", "nova", "sage", "shimmer"];

    /// <summary>
    /// Added only for models whose id does not start with "tts-1".
    /// </summary>
    private static readonly string[] NewVoices = ["ballad", "verse", "marin", "cedar"];

    public string Id => "openai";

    public string DefaultModel => "gpt-4o-mini-tts";

    /// <summary>Published prices: gpt-4o-mini-tts about $0.015 a minute of audio and steered by
    /// instructions (no speed); tts-1 $15 and tts-1-hd $30 a million characters, with speed.</summary>
    public IReadOnlyList<TtsModelInfo> Models { get; } =
    [
        new("gpt-4o-mini-tts", 0m, 0.015m, TakesStyle: true, TakesSpeed: false, MaxChars: 4096),
        new("tts-1", 15m, 0m, TakesStyle: false, TakesSpeed: true, MaxChars: 4096),
        new("tts-1-hd", 30m, 0m, TakesStyle: false, TakesSpeed: true, MaxChars: 4096),
    ];

    /// <summary>
    /// Calls keySource on every check, and a blank or whitespace key counts as missing.
    /// </summary>
    public async Task<bool> HasCredentialsAsync(CancellationToken ct)
        => !string.IsNullOrWhiteSpace(await keySource(ct).ConfigureAwait(false));

    public Task<IReadOnlyList<TtsVoice>> ListVoicesAsync(string model, CancellationToken ct)
    {
        // The prefix test ignores case and covers both tts-1 and tts-1-hd, so "TTS-1-HD" gets nine
        // voices. gpt-4o-mini-tts, or any other id, gets all thirteen.
        var ids = model.StartsWith("tts-1", StringComparison.OrdinalIgnoreCase) ? ClassicVoices : [.. ClassicVoices, .. NewVoices];
        return Task.FromResult<IReadOnlyList<TtsVoice>>(
            [.. ids.Select(id => new TtsVoice(id, char.ToUpperInvariant(id[0]) + id[1..], null, null, []))]);
    }

    public IReadOnlyList<string> Validate(TtsRequest request) => TtsModels.Validate(this, request, 0.25, 4.0);

    public decimal EstimateUsd(TtsRequest request) => TtsModels.Estimate(this, request);

    public decimal ActualUsd(TtsRequest request, TimeSpan duration) => TtsModels.Actual(this, request, duration);

    public async Task<TtsResult> SynthesizeAsync(TtsRequest request, CancellationToken ct)
    {
        // Only a null key stops here, before any request is made.
        var key = await keySource(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("No OpenAI key.");
        // An unknown model throws before anything is sent.
        var model = TtsModels.Find(this, request.Model)
            ?? throw new InvalidOperationException($"openai has no model '{request.Model}'.");
        var body = new Dictionary<string, object>
        {
            ["model"] = model.Id,
            ["voice"] = request.Voice,
            ["input"] = request.Text,
            ["response_format"] = "pcm",
        };
        // Style travels as trimmed instructions, and only for models that take it; for tts-1 a
        // given style is dropped without a message.
        if (model.TakesStyle && !string.IsNullOrWhiteSpace(request.Style))
        {
            body["instructions"] = request.Style.Trim();
        }
        // Speed is sent only for models that take it, so gpt-4o-mini-tts drops a requested speed.
        if (model.TakesSpeed && request.Speed is { } speed)
        {
            body["speed"] = speed;
        }
        using var message = new HttpRequestMessage(HttpMethod.Post, ServiceEndpoints.OpenAi("audio/speech"))
        {
            Content = JsonContent.Create(body),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
        // A refusal throws with the service's own text before any audio bytes are read.
        await ServiceEndpoints.EnsureSuccessAsync(response, "OpenAI", ct).ConfigureAwait(false);
        // With response_format "pcm" the body is bare samples with no header, so the sample rate
        // is fixed here rather than read from the response.
        return new TtsResult(await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false), 24000);
    }
}
