/*
 * Unit tests for the rules under LlmHelper.Core.Audio, run with no MCP layer and no network.
 * ScriptParser turns a script into numbered segments with errors and notes, and CastResolver turns
 * those segments plus project settings into TtsRequests. AudioCacheKey hashes a request, the
 * OpenAI and Azure providers validate and price requests, SrtWriter formats subtitles, and
 * SpendLedger sums a JSON-lines file. Parse output feeds Resolve directly, so the resolver tests
 * also show parser errors being carried forward.
 */
using LlmHelper.Core.Audio;
using LlmHelper.Core.Audio.Providers;

namespace LlmHelper.Audio.Tests;

/// <summary>The rules the jobs rest on: parsing, casting, the cache key, each provider's checks,
/// subtitles and the ledger.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// Narrator is the default member and has a style. Alice has a model and a speed of 1.2 that a
    /// segment can override.
    /// </summary>
    private static readonly AudioProjectSettings Settings = new()
    {
        Cast =
        [
            new CastMember { Name = "Narrator", Provider = "azure", Voice = "en-US-A", Style = "calm", IsDefault = true },
            new CastMember { Name = "Alice", Provider = "openai", Model = "tts-1", Voice = "nova", Speed = 1.2 },
        ],
        Language = "en-US",
    };

    [Fact]
    public void Parser_splits_on_separator_lines_reads_speakers_and_directives_and_skips_empty_blocks()
    {
        var segments = ScriptParser.Parse("\n@Alice\nHello [[speed=1.5]]\nthere.\n=====\n\n=======\n@Bob: Hi [[pause_after=200]]\r\n=====\n[[silence=750]]\n=====\n[[file=a.wav]][[trim_start=0.5]][[gain_db=-3]]");
        // Indexes stay consecutive after the skipped block, while SourceLine keeps the script's
        // own line numbers.
        Assert.Equal([1, 2, 3, 4], segments.Select(s => s.Index));
        Assert.Equal([2, 8, 10, 12], segments.Select(s => s.SourceLine));
        Assert.Equal([SegmentKind.Speech, SegmentKind.Speech, SegmentKind.Silence, SegmentKind.File], segments.Select(s => s.Kind));
        // Directives are cut from the text, and the lines of one block stay joined by a newline.
        Assert.Equal(("Alice", "Hello\nthere.", 1.5), (segments[0].Speaker, segments[0].Text, segments[0].GetDouble("speed")));
        Assert.Equal(("Bob", "Hi", 200.0), (segments[1].Speaker, segments[1].Text, segments[1].GetDouble("pause_after")));
        Assert.Equal(("a.wav", 0.5, -3.0), (segments[3].Get("file"), segments[3].GetDouble("trim_start"), segments[3].GetDouble("gain_db")));
        Assert.All(segments, s => Assert.Empty(s.Errors));
    }

    [Theory]
    [InlineData("Hi [[tone=warm]]", "Line 1: unknown directive 'tone'.")]
    [InlineData("Hi [[speed=fast]]", "Line 1: speed must be a number, not 'fast'.")]
    [InlineData("Hi [[speed=0]]", "Line 1: speed must be above 0")]
    [InlineData("[[silence=-5]]", "Line 1: silence can't be negative.")]
    [InlineData("Hi [[style=a]]\n[[style=b]]", "Line 2: style is given twice")]
    [InlineData("Hi [[style]]", "Line 1: [[style]] needs the form [[key=value]].")]
    [InlineData("Hi [[style=a", "Line 1: a [[directive]] isn't closed.")]
    [InlineData("[[silence=500]]\nSay this", "Line 1: a silence segment isn't spoken")]
    [InlineData("[[silence=500]] [[file=a.wav]]", "Line 1: a segment is either silence= or file=")]
    [InlineData("@Alice\n@Bob: Hi", "Line 2: this segment already has speaker 'Alice'")]
    [InlineData("@Alice [[speed=1.1]]", "Line 1: the segment has nothing to say.")]
    public void Parser_reports_unclear_intent_as_an_error_on_its_line(string script, string error)
        => Assert.StartsWith(error.TrimEnd('.'), Assert.Single(ScriptParser.Parse(script)).Errors[0]);

    [Fact]
    public void Parser_notes_options_that_a_segment_kind_ignores()
    {
        var silence = Assert.Single(ScriptParser.Parse("@Alice [[silence=300]] [[style=warm]]"));
        Assert.Empty(silence.Errors);
        // The note names speaker, style and speed as a fixed list, speed included even though the
        // script gives none.
        Assert.Equal("Line 1: speaker, style and speed apply to speech; ignored for a silence segment.", Assert.Single(silence.Notes));
    }

    [Fact]
    public void Resolver_picks_the_named_or_default_member_and_lets_the_segment_override_style_and_speed()
    {
        // @ALICE finds Alice regardless of case, and silence=1 makes a silence segment.
        var resolved = CastResolver.Resolve(ScriptParser.Parse("Intro.\n=====\n@ALICE: Hi. [[speed=0.9]]\n=====\n[[silence=1]]"), Settings);
        // The unnamed first block takes the default Narrator, with its style calm and no speed.
        Assert.Equal(new TtsRequest("azure", null, "en-US-A", "Intro.", "en-US", "calm", null), resolved[0].Request);
        // Alice's speed of 1.2 gives way to the segment's 0.9.
        Assert.Equal(new TtsRequest("openai", "tts-1", "nova", "Hi.", "en-US", null, 0.9), resolved[1].Request);
        Assert.Equal("Alice", resolved[1].Member!.Name);
        Assert.Null(resolved[2].Request);
        Assert.All(resolved, r => Assert.Empty(r.Errors));
    }

    [Fact]
    public void Resolver_reports_unknown_speakers_an_empty_cast_a_missing_default_and_carries_parser_errors()
    {
        Assert.Equal("Line 1: no cast member 'Bob'. Cast: Narrator, Alice.",
            Assert.Single(CastResolver.Resolve(ScriptParser.Parse("@Bob: Hi"), Settings)[0].Errors));
        Assert.StartsWith("Line 1: the cast is empty",
            Assert.Single(CastResolver.Resolve(ScriptParser.Parse("Hi"), new AudioProjectSettings())[0].Errors));
        // The with expression copies the settings but keeps only Alice, who is not a default.
        var noDefault = Settings with { Cast = [Settings.Cast[1]] };
        Assert.StartsWith("Line 1: no @Name and no default cast member",
            Assert.Single(CastResolver.Resolve(ScriptParser.Parse("Hi"), noDefault)[0].Errors));
        var carried = CastResolver.Resolve(ScriptParser.Parse("Hi [[tone=x]]"), Settings)[0];
        Assert.StartsWith("Line 1: unknown directive", Assert.Single(carried.Errors));
        // A parser error does not stop the request from being built.
        Assert.NotNull(carried.Request);
    }

    [Fact]
    public void Cache_key_follows_everything_that_changes_the_audio_and_nothing_else()
    {
        var request = new TtsRequest("openai", "tts-1", "nova", "Hello.", "en-US", null, 1.1);
        var key = AudioCacheKey.Compute(request, "tts-1");
        // Provider, voice and model are compared without regard to case.
        Assert.Equal(key, AudioCacheKey.Compute(request with { Provider = "OpenAI", Voice = "Nova" }, "TTS-1"));
        Assert.Equal(32, key.Length);
        Assert.NotEqual(key, AudioCacheKey.Compute(request with { Text = "Hello!" }, "tts-1"));
        Assert.NotEqual(key, AudioCacheKey.Compute(request with { Speed = 1.2 }, "tts-1"));
        Assert.NotEqual(key, AudioCacheKey.Compute(request with { Style = "calm" }, "tts-1"));
        // Only the model argument differs here, so the model is part of the key.
        Assert.NotEqual(key, AudioCacheKey.Compute(request, "tts-1-hd"));
    }

    [Fact]
    public void Providers_refuse_what_a_model_does_not_take_and_price_it_before_and_after()
    {
        // Both credential callbacks return null, so validation and pricing work without any key.
        var openai = new OpenAiTtsProvider(new HttpClient(), _ => Task.FromResult<string?>(null));
        var azure = new AzureTtsProvider(new HttpClient(), _ => Task.FromResult<AzureSpeechCredentials?>(null));
        // With Model null, the messages below show the default is gpt-4o-mini-tts. The text is 900
        // characters.
        var line = new TtsRequest("openai", null, "nova", new string('a', 900));
        Assert.Empty(openai.Validate(line with { Style = "calm" }));
        // gpt-4o-mini-tts accepts a style but no speed, and tts-1 is the reverse.
        Assert.StartsWith("gpt-4o-mini-tts takes no speed", Assert.Single(openai.Validate(line with { Speed = 1.1 })));
        Assert.StartsWith("tts-1 takes no style", Assert.Single(openai.Validate(line with { Model = "tts-1", Style = "calm" })));
        Assert.Equal("speed 4.5 is outside 0.25-4 for openai.", Assert.Single(openai.Validate(line with { Model = "tts-1", Speed = 4.5 })));
        Assert.StartsWith("the text is 5000 characters; tts-1-hd takes at most 4096",
            Assert.Single(openai.Validate(line with { Model = "tts-1-hd", Text = new string('a', 5000) })));
        Assert.StartsWith("openai has no model 'tts-9'", Assert.Single(openai.Validate(line with { Model = "tts-9" })));
        // Azure's speed range, 0.5 to 2, is narrower than OpenAI's 0.25 to 4.
        Assert.Equal("speed 2.5 is outside 0.5-2 for azure.", Assert.Single(azure.Validate(line with { Provider = "azure", Speed = 2.5 })));
        Assert.Equal(0.015m, openai.EstimateUsd(line));
        // gpt-4o-mini-tts's actual cost follows duration: 2 minutes give 0.03, that is 0.015 a
        // minute.
        Assert.Equal(0.03m, openai.ActualUsd(line, TimeSpan.FromMinutes(2)));
        // tts-1 is priced by characters: 900 × 15 USD per million = 0.0135.
        Assert.Equal(0.0135m, openai.EstimateUsd(line with { Model = "tts-1" }));
        // Azure's actual cost over five minutes is also 0.0135, matching the 900 characters rather
        // than the duration.
        Assert.Equal(0.0135m, azure.ActualUsd(line with { Provider = "azure" }, TimeSpan.FromMinutes(5)));
    }

    [Fact]
    public void Srt_numbers_the_timed_segments_skips_empty_ones_and_writes_hours_and_milliseconds()
    {
        // The blank second entry is dropped and the third is numbered 2. 3725.0004 s is 1 h 2 min
        // 5 s, and the extra 0.0004 s leaves ,000. 3727.25 s gives ,250, and surrounding spaces
        // are trimmed from the text.
        var srt = SrtWriter.Write([new(0, 1.5, " Hello. "), new(2, 3, " "), new(3725.0004, 3727.25, "Bye.")]);
        Assert.Equal("1\n00:00:00,000 --> 00:00:01,500\nHello.\n\n2\n01:02:05,000 --> 01:02:07,250\nBye.\n\n", srt);
    }

    [Fact]
    public void Ledger_sums_todays_lines_of_one_origin_and_skips_other_days_and_torn_lines()
    {
        var paths = new AudioPaths(Directory.CreateTempSubdirectory("llmhelper-audio-").FullName);
        var ledger = new SpendLedger(paths);
        ledger.Record(AudioOrigin.Mcp, "openai", 0.25m, "a");
        ledger.Record(AudioOrigin.Window, "azure", 1m, "b");
        // Appends an entry from another day worth 5 USD and a torn line, then one more valid
        // record.
        File.AppendAllText(paths.SpendLedger, """{"time":"2020-01-01T00:00:00","origin":"Mcp","provider":"openai","usd":5,"note":"old"}""" + "\n{\"time\":\n");
        ledger.Record(AudioOrigin.Mcp, "azure", 0.5m, "c");
        // 0.25 + 0.5. The old line and the torn line are not counted, and the record after the
        // torn line still is.
        Assert.Equal(0.75m, ledger.TodayUsd(AudioOrigin.Mcp));
        Assert.Equal(1m, ledger.TodayUsd(AudioOrigin.Window));
        // Ordinary amounts show two decimals, while a fraction of a cent keeps its significant
        // digits.
        Assert.Equal(["$0.75", "$0.000405", "$2.00"], new[] { 0.75m, 0.000405m, 2m }.Select(SpendLedger.Usd));
    }
}
