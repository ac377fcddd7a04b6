/*
 * Drives project work through AudioTools, the MCP tool class: saving a script and reading its
 * per-segment report, exporting a project to one file or to numbered clips, splicing loose audio
 * files, and adding assets. Each test gets fresh tools from New. The audio inputs are static
 * fields, made once for the class by speaking a phrase and re-encoding it with ffmpeg into mp3,
 * ogg and 24-bit stereo wav beside the spoken file. Replies are JSON strings read through J, and
 * failures come back as "error" or "problems" entries rather than exceptions.
 */
using LlmHelper.Audio.Mcp;
using static LlmHelper.Audio.Tests.TestEnv;

namespace LlmHelper.Audio.Tests;

/// <summary>Projects, checks, exports and splices through the MCP tools, on audio made for the test.</summary>
public sealed class ProjectTests
{
    private const string Cast =
        """[{"name":"Narrator","provider":"azure","voice":"x","isDefault":true},{"name":"Alice","provider":"openai","voice":"nova"}]""";

    private static readonly string Wav = Speak("Hello there, this is a test.");

    private static readonly string Mp3 = Encode(Wav, "speech.mp3", "-ar", "44100", "-ac", "2");

    private static readonly string Ogg = Encode(Wav, "speech.ogg");

    /// <summary>24-bit stereo, as recorders write it: a WAV that NAudio leaves to ffmpeg.</summary>
    private static readonly string Wav24 = Encode(Wav, "stereo24.wav", "-ar", "48000", "-ac", "2", "-c:a", "pcm_s24le");

    [Fact]
    public void Save_project_reports_each_segment_and_get_and_list_projects_show_it()
    {
        var (tools, _) = New();
        var script = "@Narrator\nHello. [[pause_after=500]]\n=====\n@alice: Hi!\n=====\n[[silence=800]]\n=====\n"
                     + $"[[file={Wav}]]\n=====\n@Bob: Who?\n=====\nLoud [[volume=3]]\n=====\n[[file=missing.wav]]";
        var rows = J(tools.SaveProject("Demo", script, Cast, gap_ms: 250))["report"]!["segments"]!.AsArray();
        Assert.Equal(["speech", "speech", "silence", "file", "speech", "speech", "file"], rows.Select(r => (string)r!["kind"]!));
        Assert.Equal([1, 4, 6, 8, 10, 12, 14], rows.Select(r => (int)r!["line"]!));
        // The speaker keeps the script's casing "alice" while still resolving to cast member
        // Alice.
        Assert.Equal("alice", (string)rows[1]!["speaker"]!);
        Assert.Equal(["openai", "gpt-4o-mini-tts", "nova"], new[] { "provider", "model", "voice" }.Select(k => (string)rows[1]![k]!));
        Assert.True((decimal)rows[0]!["estimateUsd"]! > 0);
        Assert.StartsWith("Line 10: no cast member 'Bob'", (string)rows[4]!["errors"]![0]!);
        Assert.StartsWith("Line 12: unknown directive 'volume'", (string)rows[5]!["errors"]![0]!);
        Assert.StartsWith("Line 14: file 'missing.wav' not found", (string)rows[6]!["errors"]![0]!);

        Assert.Equal("Demo", (string)J(tools.ListProjects())["projects"]![0]!);
        var project = J(tools.GetProject("Demo"));
        Assert.Equal(script, (string)project["script"]!);
        Assert.Equal(250, (int)project["settings"]!["gapMs"]!);
        // Three segments are blocked: the unknown speaker Bob, the unknown volume directive and
        // the missing file.
        Assert.Equal(3, (int)project["report"]!["blocked"]!);
        // An unknown project answers with an "error" entry instead of throwing.
        Assert.NotNull(J(tools.GetProject("Nope"))["error"]);
    }

    [Fact]
    public async Task Export_joins_silence_and_files_into_an_mp3_and_a_wav_as_long_as_their_parts_and_gaps()
    {
        var (tools, _) = New();
        tools.SaveProject("Files", $"[[file={Mp3}]] [[trim_end=0.3]] [[gain_db=-3]]\n=====\n[[silence=800]]\n=====\n[[file={Wav}]] [[pause_after=1000]]", Cast);
        var mp3 = J(await tools.Export("Files"));
        var wav = J(await tools.Export("Files", "wav"));
        // No gap_ms is given, so a 0.3 s gap falls between each pair of neighbours and none after
        // the last; the closing pause_after=1000 therefore adds nothing. The sum is the mp3 less
        // its 0.3 s trim, a gap, the 0.8 s silence, a gap, then the wav.
        var expected = Seconds(Mp3) - 0.3 + 0.3 + 0.8 + 0.3 + AudioStudio.Info(Wav).Seconds;
        Assert.Equal(expected, (double)wav["seconds"]!, 1);
        Assert.Equal(expected, AudioStudio.Info((string)wav["path"]!).Seconds, 1);
        // ffprobe's format_name shows the default export is a real mp3, not just a file with that
        // extension.
        Assert.Equal("mp3", Run("ffprobe", "-v", "error", "-show_entries", "format=format_name", "-of", "csv=p=0", (string)mp3["path"]!).Trim());
        Assert.InRange(Seconds((string)mp3["path"]!), expected - 0.1, expected + 0.1);
    }

    [Fact]
    public async Task Export_refuses_while_a_speech_segment_is_not_generated_or_blocked_listing_each()
    {
        var (tools, _) = New();
        tools.SaveProject("Draft", "Not voiced yet.\n=====\n[[silence=x]]", Cast);
        var result = J(await tools.Export("Draft"));
        Assert.Null(result["path"]);
        Assert.Equal("#1 (line 1): not generated yet.", (string)result["problems"]![0]!);
        Assert.StartsWith("#2 (line 3): Line 3: silence must be a number, not 'x'.", (string)result["problems"]![1]!);
        tools.SaveProject("Empty", "", Cast);
        Assert.Equal("The script has no segments.", (string)J(await tools.ExportClips("Empty"))["problems"]![0]!);
    }

    [Fact]
    public async Task Export_clips_writes_numbered_files_and_manifests_whose_start_times_add_up()
    {
        var (tools, _) = New();
        tools.SaveProject("Clips", $"[[file={Wav}]] [[pause_after=400]]\n=====\n[[silence=700]]\n=====\n[[file={Mp3}]]", Cast);
        var result = J(await tools.ExportClips("Clips"));
        var clips = result["clips"]!.AsArray();
        // The silence clip has no file and takes no number, so the second audio clip is 002.wav.
        Assert.Equal(["001.wav", null, "002.wav"], clips.Select(c => (string?)c!["file"]));
        // pause_after=400 replaces the default gap after the first clip.
        Assert.Equal(0.4, (double)clips[0]!["gapAfterSeconds"]!);
        // Each clip must start where the previous clip's audio and gap end, to three decimals.
        for (int i = 1; i < clips.Count; i++)
        {
            var previous = clips[i - 1]!;
            Assert.Equal((double)previous["startSeconds"]! + (double)previous["seconds"]! + (double)previous["gapAfterSeconds"]!,
                (double)clips[i]!["startSeconds"]!, 3);
        }
        Assert.True((double)clips[0]!["speechStartSeconds"]! < (double)clips[0]!["speechEndSeconds"]!);
        var folder = (string)result["folder"]!;
        Assert.True(File.Exists(Path.Combine(folder, "002.wav")) && File.Exists(Path.Combine(folder, "manifest.json")));
        // Three clips, the silence included, give four lines in the csv.
        Assert.Equal(4, File.ReadAllLines(Path.Combine(folder, "manifest.csv")).Length);
    }

    [Fact]
    public async Task Splice_joins_wavs_an_mp3_and_an_ogg_with_a_trim_a_gain_and_gaps_and_names_a_file_it_cannot_read()
    {
        var (tools, _) = New();
        // With $$ raw strings, {{...}} interpolates and single braces stay literal JSON.
        var inputs = $$"""[{"path":"{{Wav}}","trimStart":0.2,"gainDb":-6,"gapAfterMs":500},{"path":"{{Mp3}}","gainDb":-20},"""
                     + $$"""{"path":"{{Ogg}}","gainDb":-20,"gapAfterMs":300},{"path":"{{Wav24}}","gainDb":-20}]""";
        var path = (string)J(await tools.Splice(inputs, "wav"))["path"]!;
        // Splice adds only the gaps given (0.5 s and 0.3 s) and takes off the 0.2 s trim, with no
        // default gap between inputs.
        Assert.Equal(AudioStudio.Info(Wav).Seconds - 0.2 + 0.5 + Seconds(Mp3) + Seconds(Ogg) + 0.3 + Seconds(Wav24),
            AudioStudio.Info(path).Seconds, 1);
        // Replacing "-6" with "0" changes only the first input's gain, because the others are
        // "-20". The output goes to a separate ".0.wav", so the first file is kept.
        var unchanged = (string)J(await tools.Splice(inputs.Replace("-6", "0"), "wav", Path.ChangeExtension(path, ".0.wav")))["path"]!;
        // The other inputs sit 20 dB down, so the first input sets each file's peak, and its 6 dB
        // cut shows as a peak 6 dB lower.
        Assert.Equal(AudioStudio.Info(unchanged).PeakDb - 6, AudioStudio.Info(path).PeakDb, 0);
        // A missing path comes back as a listed problem, while an unreadable file below comes back
        // as an error naming it.
        Assert.Equal("Not found: /nowhere.wav", (string)J(await tools.Splice("""[{"path":"/nowhere.wav"}]"""))["problems"]![0]!);
        var junk = Path.Combine(Path.GetDirectoryName(Wav)!, "junk.wav");
        File.WriteAllText(junk, "not audio");
        Assert.Contains("'junk.wav'", (string)J(await tools.Splice($$"""[{"path":"{{junk}}"}]"""))["error"]!);
    }

    [Fact]
    public void Add_asset_copies_the_file_for_file_segments_and_audio_info_measures_it()
    {
        var (tools, _) = New();
        // A null script still creates the project with its cast, so AddAsset has a project to copy
        // into.
        tools.SaveProject("Assets", null, Cast);
        var added = J(tools.AddAsset("Assets", Wav));
        Assert.Equal("speech.wav", (string)added["assetName"]!);
        var info = J(AudioTools.AudioInfo((string)added["path"]!));
        // The spoken test audio is 22050 Hz mono.
        Assert.Equal([22050, 1], new[] { (int)info["sampleRate"]!, (int)info["channels"]! });
        Assert.InRange((double)info["seconds"]!, 1, 3);
        Assert.InRange((double)info["peakDb"]!, -20, 0);
        // After saving again without a cast argument, a file directive naming the asset by bare
        // name resolves with no errors.
        Assert.Empty(J(tools.SaveProject("Assets", "[[file=speech.wav]]"))["report"]!["segments"]![0]!["errors"]!.AsArray());
    }

    /// <summary>
    /// ffprobe writes the duration with a dot, so the invariant culture is used to parse it.
    /// </summary>
    private static double Seconds(string path)
        => double.Parse(Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", path),
            System.Globalization.CultureInfo.InvariantCulture);

    private static string Encode(string wav, string name, params string[] options)
    {
        var path = Path.Combine(Path.GetDirectoryName(wav)!, name);
        // -y lets ffmpeg overwrite an existing output instead of asking.
        Run("ffmpeg", ["-v", "error", "-y", "-i", wav, .. options, path]);
        return path;
    }
}
