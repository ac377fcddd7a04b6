/*
 * Sets up what the tests share. The first read of Url runs Start once: it launches the
 * SpeechStandIn server as a child dotnet process on a free loopback port and waits until it
 * answers. It then points HOME, the OpenAI and Azure environment variables and the Azure key file
 * at that server. New reads Url too, so building a studio always starts the server first.
 * Environment variables are process-wide, and the assembly attribute runs tests one at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using LlmHelper.Audio;
using LlmHelper.Audio.Mcp;
using LlmHelper.Core.Meeting;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LlmHelper.Audio.Tests;

/// <summary>What the tests share: a scratch HOME, the speech stand-in (stubs/) started once on a
/// free loopback port, and the environment that points the providers and keys at it.</summary>
internal static class TestEnv
{
    /// <summary>
    /// Lazy with a factory is thread-safe by default, so Start runs at most once. If Start throws,
    /// later reads rethrow the same exception.
    /// </summary>
    private static readonly Lazy<string> StandIn = new(Start);

    public static string Home { get; } = Directory.CreateTempSubdirectory("llmhelper-audio-home-").FullName;

    public static string Url => StandIn.Value;

    /// <summary>A studio and its tools over a fresh data root whose settings.json points the local
    /// whisper provider at the stand-in, wired as Program wires them.</summary>
    public static (AudioTools Tools, AudioStudio Studio) New(decimal dailyCap = 2m, HttpClient? http = null)
    {
        var root = Directory.CreateTempSubdirectory("llmhelper-audio-").FullName;
        // The $$ raw string interpolates with double braces, so the JSON's single braces stay
        // literal. With dailyCap 2 it writes "mcpDailyCapUsd": 2, and the whisper URL ends in
        // /local.
        File.WriteAllText(Path.Combine(root, "settings.json"),
            $$"""{"mcpDailyCapUsd": {{dailyCap}}, "localWhisperBaseUrl": "{{Url}}/local"}""");
        var studio = AudioStudio.CreateDefault(http, paths: new AudioPaths(root));
        return (new AudioTools(studio), studio);
    }

    public static JsonNode J(string json) => JsonNode.Parse(json)!;

    /// <summary>Speech from espeak-ng as a WAV (22.05 kHz mono).</summary>
    public static string Speak(string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("llmhelper-audio-in-").FullName, "speech.wav");
        Run("espeak-ng", "-w", path, text);
        return path;
    }

    public static string Run(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        using var process = Process.Start(info)!;
        // Stderr is drained asynchronously while stdout is read to the end, so a child that fills
        // one pipe cannot stall while the other is read.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program} failed: {error.Result}");
        return output;
    }

    private static string Start()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        var dir = AppContext.BaseDirectory;
        // Walks up from the test binary folder to the folder that holds the solution file.
        while (!File.Exists(Path.Combine(dir, "LlmHelperAudio.sln")))
        {
            dir = Path.GetDirectoryName(dir)!;
        }
        // The server is found under any build configuration, and the most recently written DLL
        // wins. First throws if the server has not been built.
        var dll = Directory.GetFiles(Path.Combine(dir, "stubs", "SpeechStandIn", "bin"), "SpeechStandIn.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        // Port 0 lets the OS choose a free port. The listener is stopped so the server can bind
        // that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", url])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Empty handlers, with asynchronous reading, keep the child's output pipes drained so it
        // never blocks on writes.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Kills the server and its children when the test process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill(true);
        using var http = new HttpClient();
        // Polls every 500 ms, and any HTTP response counts as ready. After 120 failed tries (about
        // 60 s), the when filter no longer matches and the exception fails Start.
        for (int i = 0; ; i++)
        {
            try
            {
                http.GetAsync(url + "/cognitiveservices/voices/list").Result.Dispose();
                break;
            }
            catch (AggregateException) when (i < 120)
            {
                Thread.Sleep(500);
            }
        }
        // These variables are set only after the server answers.
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", url + "/v1");
        Environment.SetEnvironmentVariable("AZURE_SPEECH_ENDPOINT", url);
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
        Directory.CreateDirectory(Path.GetDirectoryName(AzureSpeechSettingsFile.DefaultPath)!);
        File.WriteAllText(AzureSpeechSettingsFile.DefaultPath, """{"AzureSpeechKey": "test-key", "AzureRegion": "local"}""");
        return url;
    }
}
