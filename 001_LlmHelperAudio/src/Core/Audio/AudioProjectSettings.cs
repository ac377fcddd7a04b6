namespace LlmHelper.Core.Audio;

/// <summary>project.json: who speaks, the silence between segments, the default language and
/// whether speech is peak-normalized on export.</summary>
public sealed record AudioProjectSettings
{
    public IReadOnlyList<CastMember> Cast { get; init; } = [];

    public int GapMs { get; init; } = 300;

    public string? Language { get; init; }

    public bool Normalize { get; init; } = true;
}

/// <summary>One speaker of the cast: the provider, model and voice that say its lines, with its
/// default delivery. The member marked <see cref="IsDefault"/> says the lines with no @Name.</summary>
public sealed record CastMember
{
    public string Name { get; init; } = string.Empty;

    public string Provider { get; init; } = string.Empty;

    public string? Model { get; init; }

    public string Voice { get; init; } = string.Empty;

    public string? Style { get; init; }

    public double? Speed { get; init; }

    public bool IsDefault { get; init; }
}
