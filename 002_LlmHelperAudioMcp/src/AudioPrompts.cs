/*
 * Serves two prompt templates that turn a few arguments into step-by-step instructions for the
 * assistant. Each step names tools in AudioTools in the order they must run: save, check, generate
 * within a cost limit, export, then redo chosen segments.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;

namespace LlmHelper.Audio.Mcp;

/// <summary>Prompts for drafting and fixing voiced scripts.</summary>
[McpServerPromptType]
public sealed class AudioPrompts
{
    /// <summary>
    /// Optional arguments only change the wording of the text. With length "90s" the first line
    /// reads "Help me make the voice track for a video of about 90s." With no length, the phrase is
    /// dropped. With no notes, the text asks for them.
    /// </summary>
    [McpServerPrompt(Name = "write_script"), Description(
        "Draft a voiced script for a video from notes: agree the cast and voices, write segments, check, show the cost, then generate and export.")]
    public static string WriteScript(
        [Description("what the video is about, or pasted notes/outline")] string? notes = null,
        [Description("target length, e.g. 90s or 3m")] string? length = null) =>
        $"""
        Help me make the voice track for a video{(length is null ? "" : " of about " + length)}.

        Notes: {notes ?? "(ask me for them)"}

        Steps:
        1. Call get_guide and follow its writing advice.
        2. Ask who speaks (a narrator? characters?). Propose a cast: use list_providers and list_voices to pick voices, and say why each fits.
        3. Write the script in segments of one idea or paragraph each, separated by =====. Use @Name for speakers, [[style=...]] or [[speed=...]] only where it matters, and [[silence=...]] or [[file=...]] for pauses and inserts.
        4. save_project, then check_script. Fix every error. Show me the script and the estimated cost.
        5. Only after I say go: generate with max_cost_usd a little above the estimate, then export as mp3 and give me the path.
        6. Ask me which lines to redo; use generate with segments=[...] and regenerate=true for just those, then export again.
        """;

    /// <summary>
    /// Both arguments are required and are inserted verbatim. The steps limit spending to the
    /// edited segments by setting max_cost_usd just above their estimate.
    /// </summary>
    [McpServerPrompt(Name = "fix_lines"), Description(
        "Redo specific lines of a project from listening notes, re-voicing only those segments, then re-export.")]
    public static string FixLines(
        [Description("project name")] string project,
        [Description("what sounded wrong, e.g. 'line 12 is rushed; Alice sounds bored in the second part'")] string complaints) =>
        $"""
        Project: {project}
        What I heard: {complaints}

        1. get_project to see the script and segment indexes (check_script line numbers map complaints to segments).
        2. For each complaint, change the text (spell out numbers or names the way they should be said), add or adjust [[style=...]] / [[speed=...]] / pause_after, or split a long segment.
        3. save_project, check_script, tell me the estimate for the changed segments.
        4. generate with max_cost_usd just above that estimate (edited segments are uncached, so only they are paid), then export and give me the path.
        """;
}
