/*
 * Prices a transcription from the chosen model's per-minute rate, and writes timed segments as
 * SubRip subtitle text.
 */
using System.Globalization;
using System.Text;
using LlmHelper.Core.Audio.Providers;

namespace LlmHelper.Core.Audio;

/// <summary>What a transcription costs: the model's price per minute times the audio's length.</summary>
public static class SttCost
{
    public static decimal Estimate(ISttProvider provider, string? model, TimeSpan duration)
    {
        // A blank model means the provider's default; otherwise the trimmed id is matched ignoring
        // case.
        var id = string.IsNullOrWhiteSpace(model) ? provider.DefaultModel : model.Trim();
        var info = provider.Models.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException(
                $"{provider.Id} has no model '{id}'. Models: {string.Join(", ", provider.Models.Select(m => m.Id))}.");
        // At 0.006 a minute, 150 seconds is 2.5 minutes, so the result is 0.015, rounded to six
        // decimals.
        return Math.Round(info.UsdPerMinute * (decimal)duration.TotalMinutes, 6);
    }
}

/// <summary>Timed segments as SubRip (.srt) subtitles.</summary>
public static class SrtWriter
{
    public static string Write(IEnumerable<SttSegment> segments)
    {
        var srt = new StringBuilder();
        int number = 0;
        // Blank segments are skipped, and numbering counts only the cues written.
        foreach (var s in segments.Where(s => !string.IsNullOrWhiteSpace(s.Text)))
        {
            srt.Append(CultureInfo.InvariantCulture, $"{++number}\n{Time(s.Start)} --> {Time(s.End)}\n{s.Text.Trim()}\n\n");
        }
        return srt.ToString();
    }

    /// <summary>hh:mm:ss,mmm, rounded to the millisecond.</summary>
    private static string Time(double seconds)
    {
        // Negative times clamp to zero; 3661.2346 s rounds to 3661235 ms, which gives
        // 01:01:01,235.
        var t = TimeSpan.FromMilliseconds(Math.Round(Math.Max(0, seconds) * 1000));
        // TotalHours keeps counting past a day, so 90000 s gives 25:00:00,000.
        return $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00},{t.Milliseconds:000}";
    }
}
