/*
 * Covers the text-to-speech side through AudioTools and AudioStudio: provider status, voice lists
 * and their cache file, script checks against listed voices, generation with its cache, ledger and
 * refusals, voice previews, and generation started from the window. Each voiced segment adds one
 * line to the spend ledger. The MCP origin is held to the daily cap and a per-call ceiling, and
 * the window origin is not. Tests that clear OPENAI_API_KEY put "test-key" back in finally because
 * other tests need it.
 */
using LlmHelper.Core.Audio;
using static LlmHelper.Audio.Tests.TestEnv;

namespace LlmHelper.Audio.Tests;

/// <summary>The text-to-speech jobs through the MCP tools, against the stand-in.</summary>
public sealed class SpeechTests
{
    private const string Voice = "en-US-EnglishAmericaMaleNeural";

    /// <summary>
    /// Alice uses the OpenAI voice marin with style warm, and Narrator voices the unnamed blocks.
    /// </summary>
    private static readonly string Cast =
        $$"""[{"name":"Narrator","provider":"azure","voice":"{{Voice}}","isDefault":true},{"name":"Alice","provider":"openai","voice":"marin","style":"warm"}]""";

    /// <summary>
    /// Two speech segments and a 500 ms silence, of which only the speech costs money.
    /// </summary>
    private const string Script = "Welcome to the show. [[style=whisper]]\n=====\n@Alice: Thanks, glad to be here.\n=====\n[[silence=500]]";

    [Fact]
    public async Task List_providers_shows_models_keys_todays_spend_and_the_cap()
    {
        var (tools, _) = New(dailyCap: 1.5m);
        var status = J(await tools.ListProviders(default));
        Assert.Equal([true, true], status["providers"]!.AsArray().Select(p => (bool)p!["hasCredentials"]!));
        // The first provider's second model is priced at 15 USD per million characters.
        Assert.Equal(15m, (decimal)status["providers"]![0]!["models"]![1]!["usdPerMillionChars"]!);
        Assert.Equal(3, status["sttProviders"]!.AsArray().Count);
        Assert.Equal(1.5m, (decimal)status["dailyCapUsd"]!);
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", null);
        try
        {
            Assert.False((bool)J(await tools.ListProviders(default))["providers"]![0]!["hasCredentials"]!);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
        }
    }

    [Fact]
    public async Task List_voices_filters_and_caches_the_list_for_a_week()
    {
        var (tools, studio) = New();
        var female = J(await tools.ListVoices("azure", language: "en-US", gender: "Female"));
        Assert.All(female["voices"]!.AsArray(), v => Assert.Equal("Female", (string)v!["gender"]!));
        // The reply lists fewer voices than it counts.
        Assert.True((int)female["shown"]! < (int)female["count"]!);
        Assert.Contains(Voice, J(await tools.ListVoices("azure", query: "EnglishAmericaMale")).ToJsonString());
        var cache = Path.Combine(studio.Paths.Voices, "azure-neural.json");
        // Overwriting the cache file with one entry shows the next listing reads the file.
        // refresh: true goes past it.
        File.WriteAllText(cache, """[{"id":"only-cached","displayName":"x","styles":[]}]""");
        Assert.Equal(1, (int)J(await tools.ListVoices("azure"))["count"]!);
        Assert.True((int)J(await tools.ListVoices("azure", refresh: true))["count"]! > 1);
        Assert.Equal(13, (int)J(await tools.ListVoices("openai"))["count"]!);
    }

    [Fact]
    public async Task Check_script_flags_unknown_voices_and_styles_once_voices_are_listed()
    {
        var (tools, _) = New();
        // Voice and style checks need the lists, so both providers are listed before saving.
        await tools.ListVoices("azure");
        await tools.ListVoices("openai");
        var cast = Cast.Replace("marin", "nobody");
        var report = J(tools.SaveProject("Voices", "Hi. [[style=cheerful]]\n=====\n@Alice: Hello.", cast))["report"]!;
        Assert.StartsWith($"Line 1: {Voice} has no style 'cheerful'", (string)report["segments"]![0]!["errors"]![0]!);
        Assert.StartsWith("Line 3: openai has no voice 'nobody'", (string)report["segments"]![1]!["errors"]![0]!);
    }

    [Fact]
    public async Task Generate_voices_each_segment_once_records_the_cost_and_regenerates_only_what_is_asked()
    {
        var (tools, studio) = New();
        tools.SaveProject("Talk", Script, Cast);
        var first = J(await tools.Generate("Talk", 0.05m));
        Assert.Equal(["generated", "generated"], first["segments"]!.AsArray().Select(s => (string)s!["status"]!));
        // One ledger line per generated speech segment; the silence is neither listed nor charged.
        Assert.Equal(2, File.ReadAllLines(studio.Paths.SpendLedger).Length);
        Assert.True((decimal)first["spentUsd"]! > 0);
        var second = J(await tools.Generate("Talk", 0.05m));
        // The same requests give the same cache keys, so nothing is sent and nothing is spent.
        Assert.Equal(["cached", "cached"], second["segments"]!.AsArray().Select(s => (string)s!["status"]!));
        Assert.Equal(0m, (decimal)second["spentUsd"]!);
        // Only index 2 is redone, which adds one ledger line.
        var redo = J(await tools.Generate("Talk", 0.05m, [2], regenerate: true))["segments"]!.AsArray();
        Assert.Equal(2, (int)Assert.Single(redo)!["index"]!);
        Assert.Equal(3, File.ReadAllLines(studio.Paths.SpendLedger).Length);

        var export = J(await tools.Export("Talk", "wav"));
        var parts = Directory.GetFiles(studio.Paths.Cache, "*.wav").Sum(f => AudioStudio.Info(f).Seconds);
        // The expected length is the cached speech files, the 0.5 s silence, and two 0.3 s gaps
        // between the three segments.
        Assert.Equal(parts + 0.5 + 2 * 0.3, (double)export["seconds"]!, 1);
    }

    [Fact]
    public async Task Generate_refuses_over_the_ceiling_the_daily_cap_or_without_a_key_and_sends_nothing()
    {
        var (tools, studio) = New(dailyCap: 0.0001m);
        tools.SaveProject("Talk", Script, Cast);
        // A ceiling below the estimate is refused, and with a 1 USD ceiling the tiny daily cap
        // refuses instead.
        Assert.Contains("over max_cost_usd", (string)J(await tools.Generate("Talk", 0.00001m))["refused"]!);
        Assert.Contains("daily cap", (string)J(await tools.Generate("Talk", 1m))["refused"]!);
        (tools, studio) = New();
        tools.SaveProject("Talk", Script, Cast);
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", null);
        try
        {
            Assert.StartsWith("No openai key", (string)J(await tools.Generate("Talk", 1m))["refused"]!);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
        }
        // These checks apply to the second setup: the refusal wrote no audio and created no ledger
        // file.
        Assert.Empty(Directory.GetFiles(studio.Paths.Cache));
        Assert.False(File.Exists(studio.Paths.SpendLedger));
    }

    [Fact]
    public async Task Preview_voice_returns_a_wav_then_the_cached_one_and_an_error_for_an_unknown_voice()
    {
        var (tools, _) = New();
        var first = J(await tools.PreviewVoice("openai", "nova", 0.01m));
        Assert.True(File.Exists((string)first["path"]!));
        Assert.False((bool)first["cached"]!);
        Assert.True((bool)J(await tools.PreviewVoice("openai", "nova", 0.01m))["cached"]!);
        Assert.NotNull(J(await tools.PreviewVoice("openai", "nobody", 0.01m))["error"]);
    }

    [Fact]
    public async Task The_window_generates_without_the_daily_cap_or_a_ceiling_and_reports_progress()
    {
        // A cap of 0 would refuse any MCP generation, but the window origin ignores it.
        var (tools, studio) = New(dailyCap: 0m);
        tools.SaveProject("Talk", Script, Cast);
        var messages = new List<string>();
        var result = await studio.GenerateAsync(studio.Projects.Load("Talk"), new GenerateOptions(AudioOrigin.Window),
            new SyncProgress(messages.Add), default);
        Assert.Null(result.Refused);
        Assert.Equal(2, result.Segments.Count(s => s.Status == "generated"));
        // Two messages for the two generated segments.
        Assert.Equal(2, messages.Count);
        // The spend is booked under Window only.
        Assert.Equal(0m, studio.Ledger.TodayUsd(AudioOrigin.Mcp));
        Assert.Equal(result.SpentUsd, studio.Ledger.TodayUsd(AudioOrigin.Window));
    }

    /// <summary>
    /// Calls the callback on the reporting thread. Progress&lt;T&gt; would post to a
    /// synchronization context or the thread pool, so messages could arrive after the await and the
    /// count could come up short.
    /// </summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
