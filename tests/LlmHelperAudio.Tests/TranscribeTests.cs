/*
 * Drives the transcription, listing and project tools against the SpeechStandIn server. One
 * espeak-ng WAV is made per class and reused. Video wraps it in an MP4, and the long-file test
 * builds a longer WAV with ffmpeg. Each test takes its own data root from New, so transcripts,
 * settings and the spend ledger do not carry over between tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using static LlmHelper.Audio.Tests.TestEnv;

namespace LlmHelper.Audio.Tests;

/// <summary>The speech-to-text jobs through the MCP tools, against the stand-in.</summary>
public sealed class TranscribeTests
{
    /// <summary>
    /// Built once for the class. Video and the long-file test write their outputs beside it in the
    /// same temp folder.
    /// </summary>
    private static readonly string Wav = Speak("Good morning. Today we talk about the weather and the news.");

    [Theory]
    [InlineData("openai", "whisper-1", ".wav")]
    [InlineData("azure", null, ".mp4")]
    [InlineData("localwhisper", null, ".wav")]
    public async Task Transcribe_returns_the_text_and_saves_txt_srt_and_json(string provider, string? model, string kind)
    {
        var (tools, studio) = New();
        // Only the azure case gets the MP4, so a video source is covered by one provider.
        var source = kind == ".wav" ? Wav : Video();
        var result = J(await tools.Transcribe(source, 0.01m, provider, model));
        Assert.Empty(result["problems"]!.AsArray());
        Assert.NotEqual("", (string)result["text"]!);
        Assert.All(new[] { "txtPath", "srtPath", "jsonPath" }, k => Assert.True(File.Exists((string)result[k]!)));
        Assert.StartsWith(studio.Paths.Transcripts, (string)result["jsonPath"]!);
        Assert.StartsWith("1\n00:00:0", File.ReadAllText((string)result["srtPath"]!));
        // Paid providers write one ledger line per request. Localwhisper writes none, and a
        // missing ledger file counts as zero lines.
        Assert.Equal(provider == "localwhisper" ? 0 : 1, File.Exists(studio.Paths.SpendLedger) ? File.ReadAllLines(studio.Paths.SpendLedger).Length : 0);
    }

    [Fact]
    public async Task A_file_longer_than_a_request_is_sent_in_parts_whose_timestamps_run_on()
    {
        var (tools, studio) = New();
        var silence = Path.Combine(Path.GetDirectoryName(Wav)!, "long.wav");
        // Joins speech, 65 s of silence matching espeak's 22.05 kHz mono, and speech again. The
        // result is longer than one request, so it is sent in two parts.
        Run("ffmpeg", "-v", "error", "-y", "-i", Wav, "-f", "lavfi", "-t", "65", "-i", "anullsrc=r=22050:cl=mono", "-i", Wav,
            "-filter_complex", "[0][1][2]concat=n=3:v=0:a=1", silence);
        var result = J(await tools.Transcribe(silence, 0.1m, "azure"));
        var saved = J(File.ReadAllText((string)result["jsonPath"]!))["segments"]!.AsArray();
        // Two segments are expected. The second starts between 65 and 72 s, offset by the first
        // part's length rather than restarting at 0. Each part is one request, giving two ledger
        // lines.
        Assert.Equal(2, saved.Count);
        Assert.InRange((double)saved[0]!["start"]!, 0, 2);
        Assert.InRange((double)saved[1]!["start"]!, 65, 72);
        Assert.Equal(2, File.ReadAllLines(studio.Paths.SpendLedger).Length);
    }

    [Fact]
    public async Task Transcribe_refuses_over_the_ceiling_and_reports_unknown_models_missing_files_and_timeouts()
    {
        // The 1-second client timeout makes the silent listener below fail fast.
        var (tools, studio) = New(http: new HttpClient { Timeout = TimeSpan.FromSeconds(1) });
        Assert.Contains("is over max_cost_usd", (string)J(await tools.Transcribe(Wav, 0.00001m))["refused"]!);
        // The message shows that the default provider is openai when none is given.
        Assert.StartsWith("openai has no model 'nope'", (string)J(await tools.Transcribe(Wav, 1m, model: "nope"))["problems"]![0]!);
        Assert.Equal("Not found: /nowhere.wav", (string)J(await tools.Transcribe("/nowhere.wav", 1m))["problems"]![0]!);
        // The OS completes the TCP handshake from the listener's backlog without Accept, so the
        // request hangs until the timeout.
        var silent = new TcpListener(IPAddress.Loopback, 0); // takes the connection and never answers
        silent.Start();
        // Rewrites this studio's settings so localwhisper goes to the silent listener.
        File.WriteAllText(studio.Paths.SettingsFile, $$"""{"localWhisperBaseUrl": "http://{{silent.LocalEndpoint}}"}""");
        Assert.Contains("Timeout", (string)J(await tools.Transcribe(Wav, 0m, "localwhisper"))["problems"]![0]!);
        // None of the refused or failed calls saved a transcript or a ledger line.
        Assert.False(Directory.Exists(studio.Paths.Transcripts) || File.Exists(studio.Paths.SpendLedger));
    }

    [Fact]
    public async Task Saved_transcripts_are_listed_newest_first_and_become_a_project_of_paragraphs()
    {
        var (tools, _) = New();
        await tools.Transcribe(Wav, 0m, "localwhisper");
        // Keeps the two saves more than a second apart, so the newest-first order is unambiguous.
        Thread.Sleep(1100);
        var newest = J(await tools.Transcribe(Video(), 0m, "localwhisper"));
        var list = J(tools.ListTranscriptions()).AsArray();
        Assert.Equal(2, list.Count);
        Assert.Equal((string)newest["jsonPath"]!, (string)list[0]!["jsonPath"]!);
        // The speech is short enough that the preview equals the full text.
        Assert.Equal((string)newest["text"]!, (string)list[0]!["preview"]!);
        var report = J(tools.TranscriptToProject((string)list[0]!["jsonPath"]!, "FromTalk"))["report"]!;
        var segment = report["segments"]![0]!;
        Assert.Equal("speech", (string)segment["kind"]!);
        Assert.Equal((string)newest["text"]!, (string)segment["preview"]!);
        Assert.Equal((string)newest["text"]!, (string)J(tools.GetProject("FromTalk"))["script"]!);
    }

    private static string Video()
    {
        var mp4 = Path.ChangeExtension(Wav, ".mp4");
        // A 5-second black 64x64 clip. -shortest ends the output with the shorter stream, and -y
        // overwrites the same MP4 on each call.
        Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "color=c=black:s=64x64:d=5", "-i", Wav, "-shortest",
            "-c:v", "libx264", "-c:a", "aac", mp4);
        return mp4;
    }
}
