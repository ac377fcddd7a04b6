/*
 * Starts the built MCP server as a child process and talks JSON-RPC to it over stdin and stdout,
 * one JSON message per line. The order follows the protocol: initialize, the initialized
 * notification, then tools/list, prompts/list, prompts/get and a tools/call of get_guide. The
 * server is killed in finally whether or not an assertion fails.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using static LlmHelper.Audio.Tests.TestEnv;

namespace LlmHelper.Audio.Tests;

/// <summary>The MCP server as an assistant starts it: stdio, initialize, then the lists, a prompt and the guide.</summary>
public sealed class ServerTests
{
    [Fact]
    public void Server_starts_on_stdio_and_offers_its_tools_prompts_and_guide()
    {
        var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "LlmHelper.Audio.Mcp.dll")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // HOME points at a fresh temp folder, so anything the server keeps under the home folder
        // starts empty.
        info.Environment["HOME"] = Directory.CreateTempSubdirectory("llmhelper-audio-server-").FullName;
        using var server = Process.Start(info)!;
        // Standard error is redirected and drained, because an unread pipe could fill and stall
        // the server.
        server.ErrorDataReceived += (_, _) => { };
        server.BeginErrorReadLine();
        try
        {
            // Writes one request line, then reads lines until one carries the same id, passing
            // over messages with another id or none. A null line means the server exited.
            JsonNode Call(int id, string method, object parameters)
            {
                server.StandardInput.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = JsonSerializer.SerializeToNode(parameters) }.ToJsonString());
                while (true)
                {
                    var message = J(server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("server stopped"));
                    if ((int?)message["id"] == id)
                    {
                        return message["result"]!;
                    }
                }
            }

            Call(1, "initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } });
            // This notification has no id and gets no reply, so it is written directly rather than
            // through Call.
            server.StandardInput.WriteLine("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
            var tools = Call(2, "tools/list", new { })["tools"]!.AsArray().Select(t => (string)t!["name"]!).ToList();
            Assert.Equal(17, tools.Count);
            Assert.Contains("transcript_to_project", tools);
            var prompts = Call(3, "prompts/list", new { })["prompts"]!.AsArray().Select(p => (string)p!["name"]!);
            // The names are sorted, so the order the server lists them in does not affect the
            // check.
            Assert.Equal(["fix_lines", "write_script"], prompts.Order());
            var fix = Call(4, "prompts/get", new { name = "fix_lines", arguments = new { project = "Intro", complaints = "line 3 is rushed" } });
            Assert.Contains("line 3 is rushed", fix.ToJsonString());
            // A tool result carries its text in the first content item.
            var guide = (string)Call(5, "tools/call", new { name = "get_guide", arguments = new { } })["content"]![0]!["text"]!;
            Assert.Contains("=====", guide);
            Assert.Contains("mcpDailyCapUsd", guide);
        }
        finally
        {
            // Kill(true) ends the whole process tree started by dotnet.
            server.Kill(true);
        }
    }
}
