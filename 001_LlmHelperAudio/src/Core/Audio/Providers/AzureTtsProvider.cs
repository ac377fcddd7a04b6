using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace LlmHelper.Core.Audio.Providers;

/// <summary>Azure Speech's REST text-to-speech: SSML with the voice, <c>mstts:express-as</c> for the
/// style and a prosody rate for the speed, answered as 24 kHz 16-bit PCM; voices from its
/// voices/list.</summary>
public sealed class AzureTtsProvider(HttpClient http, Func<CancellationToken, Task<AzureSpeechCredentials?>> credentialsSource) : ITtsProvider
{
    private static readonly XNamespace Ssml = "http://www.w3.org/2001/10/synthesis";

    private static readonly XNamespace Mstts = "https://www.w3.org/2001/mstts";

    public string Id => "azure";

    public string DefaultModel => "neural";

    /// <summary>Neural voices at the published $15 a million characters.</summary>
    public IReadOnlyList<TtsModelInfo> Models { get; } =
    [
        new("neural", 15m, 0m, TakesStyle: true, TakesSpeed: true, MaxChars: null),
    ];

    public async Task<bool> HasCredentialsAsync(CancellationToken ct)
        => await credentialsSource(ct).ConfigureAwait(false) is not null;

    public async Task<IReadOnlyList<TtsVoice>> ListVoicesAsync(string model, CancellationToken ct)
    {
        var credentials = await this.CredentialsAsync(ct).ConfigureAwait(false);
        using var message = new HttpRequestMessage(HttpMethod.Get,
            ServiceEndpoints.Azure(credentials.Region, "tts", "cognitiveservices/voices/list"));
        message.Headers.Add("Ocp-Apim-Subscription-Key", credentials.Key);
        using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
        await ServiceEndpoints.EnsureSuccessAsync(response, "Azure Speech", ct).ConfigureAwait(false);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return [.. json.RootElement.EnumerateArray().Select(v => new TtsVoice(
            v.GetProperty("ShortName").GetString()!,
            v.TryGetProperty("DisplayName", out var name) ? name.GetString()! : v.GetProperty("ShortName").GetString()!,
            v.TryGetProperty("Locale", out var locale) ? locale.GetString() : null,
            v.TryGetProperty("Gender", out var gender) ? gender.GetString() : null,
            v.TryGetProperty("StyleList", out var styles) ? [.. styles.EnumerateArray().Select(s => s.GetString()!)] : []))];
    }

    public IReadOnlyList<string> Validate(TtsRequest request) => TtsModels.Validate(this, request, 0.5, 2.0);

    public decimal EstimateUsd(TtsRequest request) => TtsModels.Estimate(this, request);

    public decimal ActualUsd(TtsRequest request, TimeSpan duration) => TtsModels.Actual(this, request, duration);

    public async Task<TtsResult> SynthesizeAsync(TtsRequest request, CancellationToken ct)
    {
        var credentials = await this.CredentialsAsync(ct).ConfigureAwait(false);
        object content = request.Text;
        if (request.Speed is { } speed)
        {
            content = new XElement(Ssml + "prosody",
                new XAttribute("rate", ((speed - 1) * 100).ToString("+0.#;-0.#;+0", CultureInfo.InvariantCulture) + "%"), content);
        }
        if (!string.IsNullOrWhiteSpace(request.Style))
        {
            content = new XElement(Mstts + "express-as", new XAttribute("style", request.Style.Trim()), content);
        }
        // The voice's own locale ("en-US" of en-US-JennyNeural) when the project names none.
        var language = request.Language ?? string.Join('-', request.Voice.Split('-').Take(2));
        var ssml = new XElement(Ssml + "speak",
            new XAttribute("version", "1.0"),
            new XAttribute(XNamespace.Xmlns + "mstts", Mstts),
            new XAttribute(XNamespace.Xml + "lang", language),
            new XElement(Ssml + "voice", new XAttribute("name", request.Voice), content));
        using var message = new HttpRequestMessage(HttpMethod.Post,
            ServiceEndpoints.Azure(credentials.Region, "tts", "cognitiveservices/v1"))
        {
            Content = new StringContent(ssml.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/ssml+xml"),
        };
        message.Headers.Add("Ocp-Apim-Subscription-Key", credentials.Key);
        message.Headers.Add("X-Microsoft-OutputFormat", "raw-24khz-16bit-mono-pcm");
        message.Headers.Add("User-Agent", "LlmHelper.Audio");
        using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
        await ServiceEndpoints.EnsureSuccessAsync(response, "Azure Speech", ct).ConfigureAwait(false);
        return new TtsResult(await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false), 24000);
    }

    private async Task<AzureSpeechCredentials> CredentialsAsync(CancellationToken ct)
        => await credentialsSource(ct).ConfigureAwait(false)
           ?? throw new InvalidOperationException(
               "No Azure Speech key: save AzureSpeechKey and AzureRegion in TranscriptionHelper first.");
}
