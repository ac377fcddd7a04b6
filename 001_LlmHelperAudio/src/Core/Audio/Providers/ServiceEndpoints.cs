namespace LlmHelper.Core.Audio.Providers;

/// <summary>
/// Where the services are: OpenAI's API from OPENAI_BASE_URL when set (e.g. http://127.0.0.1:5599/v1),
/// else the public one; Azure Speech from AZURE_SPEECH_ENDPOINT when set, else the region's hosts. Read
/// at each request.
/// </summary>
internal static class ServiceEndpoints
{
    public static Uri OpenAi(string path)
    {
        var root = Environment.GetEnvironmentVariable("OPENAI_BASE_URL");
        return new Uri($"{(string.IsNullOrWhiteSpace(root) ? "https://api.openai.com/v1" : root.Trim()).TrimEnd('/')}/{path}");
    }

    /// <summary><paramref name="service"/> is "tts" or "stt", the region host's first word.</summary>
    public static Uri Azure(string region, string service, string path)
    {
        var root = Environment.GetEnvironmentVariable("AZURE_SPEECH_ENDPOINT");
        return new Uri(string.IsNullOrWhiteSpace(root)
            ? $"https://{region.Trim()}.{service}.speech.microsoft.com/{path}"
            : $"{root.Trim().TrimEnd('/')}/{path}");
    }

    /// <summary>A refusal from the service becomes an <see cref="HttpRequestException"/> carrying its own words.</summary>
    public static async Task EnsureSuccessAsync(HttpResponseMessage response, string service, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        var body = (await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
        throw new HttpRequestException(
            $"{service} answered {(int)response.StatusCode} {response.ReasonPhrase}: {(body.Length > 300 ? body[..300] + "..." : body)}",
            null, response.StatusCode);
    }
}

/// <summary>An Azure Speech resource's key and region.</summary>
public sealed record AzureSpeechCredentials(string Key, string Region);
