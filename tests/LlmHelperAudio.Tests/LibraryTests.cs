/*
 * Calls library code directly, outside the MCP tools: OpenAI and Azure speech credential lookup,
 * the settings file and project folders under AudioPaths, and duration probing with transcription
 * pricing. The credential test changes process-wide state (the OPENAI_API_KEY variable, a SQLite
 * database file and the Azure settings file) and puts each back in its finally block, so later
 * tests still see the key "test-key".
 */
using LlmHelper.Core.Meeting;
using Microsoft.Data.Sqlite;
using static LlmHelper.Audio.Tests.TestEnv;

namespace LlmHelper.Audio.Tests;

/// <summary>The library calls the app's page makes directly.</summary>
public sealed class LibraryTests
{
    [Fact]
    public async Task Keys_come_from_the_environment_then_the_central_store_and_azure_from_its_settings_file()
    {
        // The value of Url is discarded. Only the read matters, and it happens before any key is
        // looked up.
        _ = Url;
        Assert.Equal("test-key", await AudioCredentials.OpenAiKeyAsync(default));
        Assert.Equal(new("test-key", "local"), await AudioCredentials.AzureAsync(default));
        var database = new SqliteConnectionStringBuilder(LlmHelper.Data.LlmContext.GetDefaultConnectionString()).DataSource;
        var azure = File.ReadAllText(AzureSpeechSettingsFile.DefaultPath);
        // A blank variable counts as no key, so the lookup falls through to the database.
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", " ");
        try
        {
            Assert.Null(await AudioCredentials.OpenAiKeyAsync(default));
            Directory.CreateDirectory(Path.GetDirectoryName(database)!);
            using (var connection = new SqliteConnection("Data Source=" + database))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // The stored key is padded with spaces, and the assertion below expects it
                // trimmed.
                command.CommandText = "CREATE TABLE ApiInformations (ApiType TEXT, ApiKey TEXT); INSERT INTO ApiInformations VALUES ('OpenAi', ' row-key ')";
                command.ExecuteNonQuery();
            }
            // Empties SQLite's connection pool so no pooled handle keeps the file open when the
            // lookup reads it or when finally deletes it.
            SqliteConnection.ClearAllPools();
            Assert.Equal("row-key", await AudioCredentials.OpenAiKeyAsync(default));
            // An empty AzureSpeechKey yields null even though a region is set.
            File.WriteAllText(AzureSpeechSettingsFile.DefaultPath, """{"AzureSpeechKey": "", "AzureRegion": "local"}""");
            Assert.Null(await AudioCredentials.AzureAsync(default));
        }
        finally
        {
            Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
            File.Delete(database);
            File.WriteAllText(AzureSpeechSettingsFile.DefaultPath, azure);
        }
    }

    [Fact]
    public void Settings_are_written_with_defaults_on_first_start_and_read_back_after_edits()
    {
        var paths = new AudioPaths(Directory.CreateTempSubdirectory("llmhelper-audio-").FullName);
        // A fresh folder has no settings file, so Load writes one with the defaults, including a
        // 2.00 USD daily cap.
        Assert.Equal(2.00m, AudioSettings.Load(paths).McpDailyCapUsd);
        Assert.Contains("\"mp3BitrateKbps\": 192", File.ReadAllText(paths.SettingsFile));
        File.WriteAllText(paths.SettingsFile, """{"mcpDailyCapUsd": 0.25}""");
        Assert.Equal(0.25m, AudioSettings.Load(paths).McpDailyCapUsd);
        Assert.Equal(Path.Combine(paths.Root, "projects", "Intro"), paths.ProjectFolder("Intro"));
        // A name that climbs out with ".." is refused rather than combined into a path.
        Assert.Throws<ArgumentException>(() => paths.ProjectFolder("../up"));
    }

    [Fact]
    public void The_cost_of_a_transcription_is_known_before_it_runs()
    {
        var (_, studio) = New();
        var wav = Speak("One two three.");
        Assert.InRange(AudioStudio.ProbeDuration(wav)!.Value.TotalSeconds, 0.5, 3);
        var mp3 = Path.ChangeExtension(wav, ".mp3");
        Run("ffmpeg", "-v", "error", "-i", wav, mp3);
        // The same speech encoded as mp3 gives null, so callers must handle a missing duration.
        Assert.Null(AudioStudio.ProbeDuration(mp3));
        // Ten minutes of whisper-1 costs 0.06, which is 0.006 USD a minute.
        Assert.Equal(0.06m, studio.EstimateTranscription("openai", "whisper-1", TimeSpan.FromMinutes(10)));
        Assert.Equal(0m, studio.EstimateTranscription("localwhisper", null, TimeSpan.FromHours(1)));
        Assert.Throws<ArgumentException>(() => studio.EstimateTranscription("openai", "nope", TimeSpan.FromMinutes(1)));
    }
}
