using System.Text.Json;

namespace LlmHelper.Core.Meeting;

/// <summary>The meeting-notes (TranscriptionHelper) settings file, which holds the Azure Speech key
/// and region as AzureSpeechKey and AzureRegion.</summary>
public static class AzureSpeechSettingsFile
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LlmHelper", "TranscriptionHelper", "settings.json");

    /// <summary>False, with the reason, when the file is missing, unreadable, or either value is blank.</summary>
    public static bool TryLoad(string path, out string key, out string region, out string? error)
    {
        key = region = string.Empty;
        try
        {
            if (!File.Exists(path))
            {
                error = "No settings file at " + path;
                return false;
            }
            using var json = JsonDocument.Parse(File.ReadAllText(path));
            key = Read(json.RootElement, "AzureSpeechKey");
            region = Read(json.RootElement, "AzureRegion");
            error = key.Length == 0 || region.Length == 0 ? "AzureSpeechKey or AzureRegion is blank in " + path : null;
            return error is null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string Read(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : string.Empty;
}
