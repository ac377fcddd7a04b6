using LlmHelper.Audio;
using LlmHelper.Core.Audio.Providers;
using Microsoft.Data.Sqlite;
using LlmHelper.Core.Meeting;

namespace LlmHelper.Audio;

/// <summary>
/// Keys resolved from the <b>environment first, then the central store</b>. The OpenAI key falls back to the row other
/// LlmHelper tools keep current; Azure comes from the meeting-notes speech settings file and is never displayed.
/// </summary>
public static class AudioCredentials
{
    public static Task<string?> OpenAiKeyAsync(CancellationToken ct)
    {
        // The process variable wins over the user-level one. A blank or whitespace value counts as
        // unset and falls through to the database.
        var env = Environment.GetEnvironmentVariable("OPENAI_API_KEY")
            ?? Environment.GetEnvironmentVariable("OPENAI_API_KEY", EnvironmentVariableTarget.User);
        if (!string.IsNullOrWhiteSpace(env)) return Task.FromResult<string?>(env.Trim());
        return Task.FromResult(ReadLlmHelperKey("OpenAi"));
    }

    /// <summary>Azure Speech settings from the meeting-notes settings file (region isn't part of the key string).</summary>
    public static Task<AzureSpeechCredentials?> AzureAsync(CancellationToken ct)
    {
        // Key and region come from the same file. A failed load gives null rather than partial
        // credentials.
        return Task.FromResult(
            AzureSpeechSettingsFile.TryLoad(AzureSpeechSettingsFile.DefaultPath, out var k, out var r, out _)
                ? new AzureSpeechCredentials(k, r)
                : null);
    }

    private static string? ReadLlmHelperKey(string apiType)
    {
        try
        {
            // Opened read-only so a key lookup never creates or alters the shared database. A
            // missing file returns null before opening.
            var builder = new SqliteConnectionStringBuilder(LlmHelper.Data.LlmContext.GetDefaultConnectionString())
            {
                Mode = SqliteOpenMode.ReadOnly,
            };
            if (!File.Exists(builder.DataSource)) return null;
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            // If several rows share the type, the first row SQLite returns is used.
            command.CommandText = "SELECT ApiKey FROM ApiInformations WHERE ApiType = $type LIMIT 1";
            command.Parameters.AddWithValue("$type", apiType);
            var key = command.ExecuteScalar() as string;
            return string.IsNullOrWhiteSpace(key) ? null : key.Trim();
        }

        catch (SqliteException)
        {
            // Only SQLite errors map to "no key". Other exceptions still propagate to the caller.
            return null;
        }
    }
}
