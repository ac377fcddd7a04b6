using LlmHelper.Audio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;

namespace LlmHelper.Audio.Mcp;

/// <summary>
/// LlmHelper.Audio.Mcp: the MCP stdio front of LlmHelper.Audio. Voice construction for an assistant —
/// look at voices, keep a cast, draft a script, check it before spending, generate only the missing
/// segments (cache-backed, hard per-call and daily cap), and export one file — plus plain
/// splicing for non-voice audio and transcription.
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
        // Every log level goes to stderr, because stdout carries the MCP stdio protocol and any
        // log line there would corrupt it.
        builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);

        // A single studio is shared by all tool calls, so its ledger and caches are common to
        // every request.
        builder.Services.AddSingleton(_ => AudioStudio.CreateDefault());

        builder.Services.AddMcpServer()
            .WithStdioServerTransport()
            .WithToolsFromAssembly()
            .WithPromptsFromAssembly();

        await builder.Build().RunAsync().ConfigureAwait(false);
    }
}
