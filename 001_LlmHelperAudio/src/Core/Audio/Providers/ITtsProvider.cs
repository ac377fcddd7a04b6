namespace LlmHelper.Core.Audio.Providers;

/// <summary>A text-to-speech service: its models and prices, its voices, the checks and estimate
/// made before anything is sent, and the synthesis itself.</summary>
public interface ITtsProvider
{
    /// <summary>The id a cast member names ("openai", "azure").</summary>
    string Id { get; }

    string DefaultModel { get; }

    IReadOnlyList<TtsModelInfo> Models { get; }

    /// <summary>Asks the key source only: no network, no cost.</summary>
    Task<bool> HasCredentialsAsync(CancellationToken ct);

    Task<IReadOnlyList<TtsVoice>> ListVoicesAsync(string model, CancellationToken ct);

    /// <summary>What stops this request on its model; empty when it can be sent.</summary>
    IReadOnlyList<string> Validate(TtsRequest request);

    decimal EstimateUsd(TtsRequest request);

    decimal ActualUsd(TtsRequest request, TimeSpan duration);

    Task<TtsResult> SynthesizeAsync(TtsRequest request, CancellationToken ct);
}

/// <summary>The rules both providers price and check by, from a model's <see cref="TtsModelInfo"/>.</summary>
internal static class TtsModels
{
    /// <summary>About 15 characters a second at normal speed, for per-minute prices before any audio exists.</summary>
    private const decimal CharsPerMinute = 900m;

    public static TtsModelInfo? Find(ITtsProvider provider, string? model)
    {
        var id = string.IsNullOrWhiteSpace(model) ? provider.DefaultModel : model.Trim();
        return provider.Models.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<string> Validate(ITtsProvider provider, TtsRequest request, double minSpeed, double maxSpeed)
    {
        if (Find(provider, request.Model) is not { } model)
        {
            return [$"{provider.Id} has no model '{request.Model}'. Models: {string.Join(", ", provider.Models.Select(m => m.Id))}."];
        }
        var problems = new List<string>();
        if (!string.IsNullOrWhiteSpace(request.Style) && !model.TakesStyle)
        {
            problems.Add($"{model.Id} takes no style; drop it or use a model that does "
                         + $"({string.Join(", ", provider.Models.Where(m => m.TakesStyle).Select(m => m.Id))}).");
        }
        if (request.Speed is { } speed)
        {
            if (!model.TakesSpeed)
            {
                problems.Add($"{model.Id} takes no speed; drop it or use a model that does "
                             + $"({string.Join(", ", provider.Models.Where(m => m.TakesSpeed).Select(m => m.Id))}).");
            }
            else if (speed < minSpeed || speed > maxSpeed)
            {
                problems.Add($"speed {speed} is outside {minSpeed}-{maxSpeed} for {provider.Id}.");
            }
        }
        if (model.MaxChars is int max && request.Text.Length > max)
        {
            problems.Add($"the text is {request.Text.Length} characters; {model.Id} takes at most {max}. Split the segment.");
        }
        return problems;
    }

    public static decimal Estimate(ITtsProvider provider, TtsRequest request)
    {
        if (Find(provider, request.Model) is not { } model)
        {
            return 0m;
        }
        var speed = model.TakesSpeed && request.Speed is > 0 ? request.Speed.Value : 1.0;
        var minutes = request.Text.Length / CharsPerMinute / (decimal)speed;
        return Math.Round(request.Text.Length * model.UsdPerMillionChars / 1_000_000m + minutes * model.UsdPerMinute, 6);
    }

    public static decimal Actual(ITtsProvider provider, TtsRequest request, TimeSpan duration)
    {
        if (Find(provider, request.Model) is not { } model)
        {
            return 0m;
        }
        return Math.Round(request.Text.Length * model.UsdPerMillionChars / 1_000_000m
                          + (decimal)duration.TotalMinutes * model.UsdPerMinute, 6);
    }
}
