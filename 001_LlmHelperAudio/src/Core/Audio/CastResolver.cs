using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LlmHelper.Core.Audio;

/// <summary>A segment with the cast member who says it and the request that would voice it
/// (speech only), plus every error the parser and the resolver found for it.</summary>
public sealed record ResolvedSegment(
    ScriptSegment Segment,
    CastMember? Member,
    TtsRequest? Request,
    IReadOnlyList<string> Errors);

/// <summary>Speakers to voices: <c>@Name</c> picks the cast member of that name (any case), a
/// segment without one goes to the default member; the segment's style and speed override the
/// member's.</summary>
public static class CastResolver
{
    public static IReadOnlyList<ResolvedSegment> Resolve(IReadOnlyList<ScriptSegment> segments, AudioProjectSettings settings)
    {
        var list = new List<ResolvedSegment>(segments.Count);
        foreach (var s in segments)
        {
            var errors = new List<string>(s.Errors);
            if (s.Kind != SegmentKind.Speech)
            {
                list.Add(new ResolvedSegment(s, null, null, errors));
                continue;
            }
            var member = FindMember(s, settings.Cast, errors);
            TtsRequest? request = null;
            if (member is not null)
            {
                if (string.IsNullOrWhiteSpace(member.Provider) || string.IsNullOrWhiteSpace(member.Voice))
                {
                    errors.Add($"Line {s.SourceLine}: cast member '{member.Name}' needs a provider and a voice.");
                }
                else
                {
                    request = new TtsRequest(member.Provider.Trim().ToLowerInvariant(), member.Model, member.Voice.Trim(),
                        s.Text, settings.Language, s.Get("style") ?? member.Style, s.GetDouble("speed") ?? member.Speed);
                }
            }
            list.Add(new ResolvedSegment(s, member, request, errors));
        }
        return list;
    }

    private static CastMember? FindMember(ScriptSegment s, IReadOnlyList<CastMember> cast, List<string> errors)
    {
        if (cast.Count == 0)
        {
            errors.Add($"Line {s.SourceLine}: the cast is empty; save_project with cast_json first.");
            return null;
        }
        var member = s.Speaker is null
            ? cast.FirstOrDefault(c => c.IsDefault)
            : cast.FirstOrDefault(c => c.Name.Trim().Equals(s.Speaker, StringComparison.OrdinalIgnoreCase));
        if (member is null)
        {
            errors.Add(s.Speaker is null
                ? $"Line {s.SourceLine}: no @Name and no default cast member (set isDefault on one)."
                : $"Line {s.SourceLine}: no cast member '{s.Speaker}'. Cast: {string.Join(", ", cast.Select(c => c.Name))}.");
        }
        return member;
    }
}

/// <summary>The cache name of a voiced line: a hash of everything that changes the audio, so an
/// unchanged line is found again in any project and an edited one is voiced anew.</summary>
public static class AudioCacheKey
{
    public static string Compute(TtsRequest request, string model)
    {
        var parts = string.Join('\u001f',
            request.Provider.Trim().ToLowerInvariant(),
            model.Trim().ToLowerInvariant(),
            request.Voice.Trim().ToLowerInvariant(),
            request.Style?.Trim() ?? string.Empty,
            request.Speed?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty,
            request.Language?.Trim() ?? string.Empty,
            request.Text);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(parts)))[..32];
    }
}
