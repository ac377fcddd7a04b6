/*
 * Reads spend and tuning settings from settings.json under the data root, creating the file with
 * default values on first load.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LlmHelper.Audio;

/// <summary>settings.json beside the data root: spend cap + tuning. Written with defaults on first start.</summary>
public sealed record AudioSettings
{
    public decimal McpDailyCapUsd { get; init; } = 2.00m;

    public decimal ConfirmAboveUsd { get; init; } = 0.50m;

    public int Mp3BitrateKbps { get; init; } = 192;

    public string? FfmpegPath { get; init; }

    /// <summary>OpenAI-compatible whisper server reachable from this machine.</summary>
    public string LocalWhisperBaseUrl { get; init; } = "http://192.168.50.118:9010";

    /// <summary>
    /// Writes camelCase names, reads any casing and omits null properties, so an unset FfmpegPath
    /// is left out of the file.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static AudioSettings Load(AudioPaths paths)
    {
        if (!File.Exists(paths.SettingsFile))
        {
            var fresh = new AudioSettings();
            AudioPaths.WriteAllTextAtomic(paths.SettingsFile, JsonSerializer.Serialize(fresh, Json));
            return fresh;
        }
        // Properties absent from an existing file keep their initializer defaults, and the file is
        // not rewritten to add them.
        return JsonSerializer.Deserialize<AudioSettings>(File.ReadAllText(paths.SettingsFile), Json) ?? new AudioSettings();
    }
}
