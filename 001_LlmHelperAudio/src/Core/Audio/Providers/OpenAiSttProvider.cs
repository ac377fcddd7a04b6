using System.Net.Http.Headers;
using System.Text.Json;

namespace LlmHelper.Core.Audio.Providers;

/// <summary>OpenAI's transcription endpoint (multipart POST /audio/transcriptions). Only whisper-1
/// gives timestamps, through verbose_json.</summary>
public sealed class OpenAiSttProvider(HttpClient http, Func<CancellationToken, Task<string?>> keySource) : ISttProvider
{
    public string Id => "openai";

    public string DefaultModel => "gpt-transcribe";

    public IReadOnlyList<SttModelInfo> Models { get; } =
    [
        new("gpt-transcribe", 0.006m, false),
        new("gpt-4o-mini-transcribe", 0.003m, false),
        new("whisper-1", 0.006m, true),
    ];

    /// <summary>The service takes files up to 25 MB: ten minutes of 16 kHz 16-bit mono is 19 MB.</summary>
    public TimeSpan MaxChunk => TimeSpan.FromMinutes(10);

    public async Task<bool> HasCredentialsAsync(CancellationToken ct)
        => !string.IsNullOrWhiteSpace(await keySource(ct).ConfigureAwait(false));

    public async Task<SttResult> TranscribeAsync(SttRequest request, CancellationToken ct)
    {
        var key = await keySource(ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("No OpenAI key.");
        var timestamps = this.Models.Any(m => m.Timestamps && m.Id.Equals(request.Model, StringComparison.OrdinalIgnoreCase));
        return await PostAsync(http, ServiceEndpoints.OpenAi("audio/transcriptions"), key, request, timestamps, "OpenAI", ct)
            .ConfigureAwait(false);
    }

    /// <summary>The OpenAI-compatible form, shared with the local whisper server: verbose_json with
    /// segments where the model gives timestamps, plain json otherwise.</summary>
    internal static async Task<SttResult> PostAsync(
        HttpClient http, Uri url, string? key, SttRequest request, bool timestamps, string service, CancellationToken ct)
    {
        using var form = new MultipartFormDataContent();
        var file = new ByteArrayContent(await File.ReadAllBytesAsync(request.Path, ct).ConfigureAwait(false));
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, "file", Path.GetFileName(request.Path));
        form.Add(new StringContent(request.Model), "model");
        form.Add(new StringContent(timestamps ? "verbose_json" : "json"), "response_format");
        if (timestamps)
        {
            form.Add(new StringContent("segment"), "timestamp_granularities[]");
        }
        if (!string.IsNullOrWhiteSpace(request.Language))
        {
            // The service takes ISO-639-1 codes: "en" of "en-US".
            form.Add(new StringContent(request.Language.Split('-')[0].Trim().ToLowerInvariant()), "language");
        }
        if (!string.IsNullOrWhiteSpace(request.Prompt))
        {
            form.Add(new StringContent(request.Prompt), "prompt");
        }
        using var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
        if (key is not null)
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        }
        using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
        await ServiceEndpoints.EnsureSuccessAsync(response, service, ct).ConfigureAwait(false);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        var root = json.RootElement;
        var segments = root.TryGetProperty("segments", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Select(s => new SttSegment(
                s.GetProperty("start").GetDouble(), s.GetProperty("end").GetDouble(), s.GetProperty("text").GetString()!.Trim())).ToList()
            : [];
        return new SttResult(root.GetProperty("text").GetString() ?? string.Empty, segments);
    }
}
