using System.Globalization;
using System.Text.Json;

namespace LlmHelper.Audio;

/// <summary>spend.jsonl: one line for every paid request, so the daily MCP cap can be checked
/// against what was really spent today (local time).</summary>
public sealed class SpendLedger
{
    private readonly AudioPaths paths;

    private static readonly JsonSerializerOptions Line = new(AudioSettings.Json) { WriteIndented = false };

    private readonly object sync = new();

    public SpendLedger(AudioPaths paths) => this.paths = paths;

    public void Record(AudioOrigin origin, string provider, decimal usd, string note)
    {
        var line = JsonSerializer.Serialize(new SpendEntry(DateTime.Now, origin, provider, usd, note), Line);
        lock (this.sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.paths.SpendLedger)!);
            File.AppendAllText(this.paths.SpendLedger, line + "\n");
        }
    }

    /// <summary>Today's total for one origin; lines that can't be read are skipped.</summary>
    public decimal TodayUsd(AudioOrigin origin)
    {
        lock (this.sync)
        {
            if (!File.Exists(this.paths.SpendLedger))
            {
                return 0m;
            }
            decimal total = 0m;
            foreach (var line in File.ReadLines(this.paths.SpendLedger))
            {
                try
                {
                    if (JsonSerializer.Deserialize<SpendEntry>(line, AudioSettings.Json) is { } e
                        && e.Origin == origin && e.Time.Date == DateTime.Today)
                    {
                        total += e.Usd;
                    }
                }
                catch (JsonException)
                {
                    // A torn or foreign line counts for nothing.
                }
            }
            return total;
        }
    }

    /// <summary>Money for messages: cents, or fractions of a cent where they matter ($0.000405).</summary>
    public static string Usd(decimal amount) => "$" + amount.ToString("0.00####", CultureInfo.InvariantCulture);

    private sealed record SpendEntry(DateTime Time, AudioOrigin Origin, string Provider, decimal Usd, string Note);
}
