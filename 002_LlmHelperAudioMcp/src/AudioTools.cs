/*
 * Exposes an AudioStudio to MCP clients as tools that look up voices and providers, edit projects,
 * check scripts, generate speech, export, splice, transcribe and inspect audio. Every tool returns
 * a JSON string built by Out. The exception types each tool expects are turned into an {"error":
 * ...} object by Fail, and any other exception propagates. Projects are loaded by name on every
 * call, so the only state shared between calls is the single studio held in az. The tool
 * descriptions tell the caller the intended order: save_project, check_script, generate, then
 * export or export_clips.
 */
using System.ComponentModel;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using LlmHelper.Core.Audio;
using ModelContextProtocol.Server;

namespace LlmHelper.Audio.Mcp;

/// <summary>
/// Voiceover construction for an assistant: see the cast the script can pick from, save a script as a
/// project, check it (parse + resolve + estimate), generate the missing parts, and export a
/// single file. Paid steps (preview, generate, transcribe) carry the daily MCP cap; the cost goes back as a number
/// so the caller can show what the voice work cost.
/// </summary>
[McpServerToolType]
public sealed class AudioTools
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// The one studio every tool works through; Program registers it as a singleton built by
    /// AudioStudio.CreateDefault.
    /// </summary>
    private AudioStudio az;

    /// <summary>Test/DI seam.</summary>
    public AudioTools(AudioStudio studio) => az = studio;

    /// <summary>
    /// Serializes both result records and the anonymous objects built by the tools, using the
    /// shared settings.
    /// </summary>
    private static string Out(object value) => JsonSerializer.Serialize(value, Json);

    /// <summary>
    /// Reports a handled failure as a normal JSON reply shaped {"error": message}, so the caller
    /// gets the message instead of an exception.
    /// </summary>
    private static string Fail(string message) => Out(new { error = message });

    /// <summary>
    /// Static and free of state: it returns the guide text that Guide loads once from the assembly
    /// resource.
    /// </summary>
    [McpServerTool(Name = "get_guide", ReadOnly = true), Description(
        "Read first. Script syntax (===== separators, @Speaker, [[directives]], file= and silence= " +
        "splice segments), the cast, how to write text that sounds right when spoken, which voice controls each provider has, " +
        "and the spending rules.")]
    public static string GetGuide() => Guide.Text;

    [McpServerTool(Name = "list_providers", ReadOnly = true), Description(
        "Text-to-speech providers, their models (with prices and whether they take style/speed) and whether a key is configured.")]
    public async Task<string> ListProviders(CancellationToken ct)
    {
        // Text-to-speech and speech-to-text statuses are fetched one after the other, not in
        // parallel.
        IReadOnlyList<ProviderStatus> status = await az.ProviderStatusAsync(ct).ConfigureAwait(false);
        IReadOnlyList<SttProviderStatus> stt = await az.SttProviderStatusAsync(ct).ConfigureAwait(false);
        AudioSettings settings = az.Settings;
        // The STT entries are reshaped so that MaxChunk, a TimeSpan, goes out as a plain number of
        // minutes; a 25-minute chunk gives 25. todayUsd counts only spending recorded under the
        // Mcp origin, the same origin the paid tools here pass.
        return Out(new
        {
            providers = status,
            sttProviders = stt.Select(s => new { id = s.Id, hasCredentials = s.HasCredentials, defaultModel = s.DefaultModel, models = s.Models, maxChunkMinutes = s.MaxChunk.TotalMinutes }),
            dailyCapUsd = settings.McpDailyCapUsd,
            todayUsd = az.Ledger.TodayUsd(AudioOrigin.Mcp)
        });
    }

    [McpServerTool(Name = "list_voices", ReadOnly = true), Description(
        "Voices for a provider (openai or azure). Free. Azure has hundreds: filter with " +
        "language (e.g. en-US), gender or query. Results are cached 7 days; refresh=true reloads. Once listed, check_script also verifies voice names and Azure styles.")]
    public async Task<string> ListVoices(
        [Description("openai or azure")] string provider,
        [Description("model id; empty for the provider default")] string? model = null,
        [Description("language/locale prefix, e.g. en or en-US")] string? language = null,
        [Description("Male or Female (Azure)")] string? gender = null,
        [Description("text to match in the voice id or name")] string? query = null,
        [Description("reload from the provider instead of the 7-day cache")] bool refresh = false,
        [Description("max voices to return (default 60)")] int limit = 60,
        CancellationToken ct = default)
    {
        try
        {
            // The provider, model and refresh flag go to the studio. All filtering below happens
            // locally on the returned list.
            IReadOnlyList<TtsVoice> all = await az.ListVoicesAsync(provider, model, refresh, ct).ConfigureAwait(false);
            // Each filter is skipped when its argument is null. Language is a case-insensitive
            // prefix match, and a voice with no language is treated as "", so it drops out
            // whenever a language is given. Gender must match exactly, ignoring case. The query
            // matches either the id or the display name.
            List<TtsVoice> shown = all.Where(v =>
                (language is null || (v.Language ?? "").StartsWith(language, StringComparison.OrdinalIgnoreCase))
                && (gender is null || string.Equals(v.Gender, gender, StringComparison.OrdinalIgnoreCase))
                && (query is null || v.Id.Contains(query, StringComparison.OrdinalIgnoreCase)
                                  || v.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase))).ToList();
            // count is the provider total and shown is the filtered total before the limit. The
            // limit is clamped to 1..500. For example, 300 voices, 120 matching and a limit of 60
            // give count 300, shown 120 and 60 voices; a limit of 0 still returns one.
            return Out(new { provider, count = all.Count, shown = shown.Count, voices = shown.Take(Math.Clamp(limit, 1, 500)) });
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or HttpRequestException) { return Fail(ex.Message); }
    }

    /// <summary>
    /// Returns the projects folder together with whatever order Projects.List gives.
    /// </summary>
    [McpServerTool(Name = "list_projects", ReadOnly = true), Description(
        "Audio projects, most recently changed first, with the folder they live in.")]
    public string ListProjects() => Out(new { root = az.Paths.Projects, projects = az.Projects.List() });

    [McpServerTool(Name = "get_project", ReadOnly = true), Description(
        "A project's script, cast and settings, plus the check_script report (which segments are "
        + "generated, estimates, problems).")]
    public string GetProject([Description("project name")] string name)
    {
        try
        {
            AudioProject project = az.Projects.Load(name);
            // The report is computed fresh by Check on every call and is not stored with the
            // project.
            return Out(new { name = project.Name, folder = project.Folder, script = project.Script, settings = project.Settings, report = az.Check(project) });
        }
        catch (Exception ex) when (ex is ArgumentException or DirectoryNotFoundException or JsonException) { return Fail(ex.Message); }
    }

    [McpServerTool(Name = "save_project", Destructive = false), Description(
        "Create or update a project. Omitted arguments keep what's saved. Writes script.txt and project.json in the "
        + "project folder, then returns the check_script report. Free.")]
    public string SaveProject(
        [Description("project name: letters, digits, spaces, _ - .")] string name,
        [Description("the whole script (replaces script.txt)")] string? script = null,
        [Description("the cast as a JSON array, e.g. [{\"name\":\"Narrator\",\"provider\":\"azure\",\"voice\":\"en-US-AndrewNeural\",\"isDefault\":true},{\"name\":\"Alice\",\"provider\":\"openai\",\"model\":\"gpt-4o-mini-tts\",\"voice\":\"marin\",\"style\":\"warm, curious\"}]")] string? cast_json = null,
        [Description("silence between segments in ms (default 300)")] int? gap_ms = null,
        [Description("default language/locale, e.g. en-US")] string? language = null,
        [Description("peak-normalize each speech segment on export (default true)")] bool? normalize = null)
    {
        try
        {
            // Starts from the saved settings when the project exists, or from defaults when it
            // does not. Each argument that is given then replaces one field through a record copy,
            // leaving the others as they were.
            AudioProjectSettings s = az.Projects.Exists(name) ? az.Projects.Load(name).Settings : new AudioProjectSettings();
            if (cast_json is not null)
            {
                // A JSON literal null becomes an empty list and is rejected on the next line, the
                // same as [].
                List<CastMember> cast = JsonSerializer.Deserialize<List<CastMember>>(cast_json, Json) ?? [];
                if (cast.Count == 0) return Fail("cast_json must contain at least one speaker.");
                // Names are compared ignoring case, so "Alice" and "alice" count as the same
                // speaker. The error reports the first duplicated name found.
                var dup = cast.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
                if (dup is not null) return Fail($"Speaker '{dup.Key}' appears twice in the cast.");
                // Providers are stored trimmed and lower-cased, so " Azure " is saved as "azure".
                s = s with { Cast = [.. cast.Select(c => c with { Provider = c.Provider.Trim().ToLowerInvariant() })] };
            }
            // Values outside 0..60000 ms are clamped: -5 becomes 0 and 90000 becomes 60000.
            if (gap_ms is int gap) s = s with { GapMs = Math.Clamp(gap, 0, 60_000) };
            if (language is not null) s = s with { Language = language.Trim() };
            if (normalize is bool n) s = s with { Normalize = n };
            // The script is passed through unchanged, including null, while the settings passed
            // here are never null.
            AudioProject project = az.Projects.Save(name, script, s);
            // The reply includes a check report right away, so problems show up without a separate
            // check_script call.
            return Out(new { folder = project.Folder, report = az.Check(project) });
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException or IOException) { return Fail(ex.Message); }
    }

    [McpServerTool(Name = "check_script", ReadOnly = true), Description(
        "Parse and resolve a project without spending anything: per segment its kind, speaker, "
        + "provider/model/voice, cached or not, estimated cost, and errors with line numbers. Run before generate.")]
    public string CheckScript([Description("project name")] string name)
    {
        // Loads the project by name and checks it. Nothing is generated, so no cost is recorded
        // here.
        try { return Out(az.Check(az.Projects.Load(name))); }
        catch (Exception ex) when (ex is ArgumentException or DirectoryNotFoundException or JsonException) { return Fail(ex.Message); }
    }

    [McpServerTool(Name = "generate", Destructive = false, OpenWorld = true), Description(
        "PAID. Voice a project's speech segments that aren't cached yet "
        + "(or only `segments`; regenerate=true re-voices them even if cached). Refuses, sending nothing, if the "
        + "estimate is over max_cost_usd or would pass the daily MCP cap. Returns per-segment status, cost and today's spend.")]
    public async Task<string> Generate(
        [Description("project name")] string name,
        [Description("the most this call may spend, in USD (required), e.g. 0.05")] decimal max_cost_usd,
        [Description("only these segment indexes (from check_script); omit for all")] int[]? segments = null,
        [Description("re-voice the selected segments even if cached (paid again)")] bool regenerate = false,
        CancellationToken ct = default)
    {
        // Unlike ListVoices, this method does not catch HttpRequestException or
        // InvalidOperationException, so those propagate to the MCP host.
        try
        {
            AudioProject project = az.Projects.Load(name);
            // Any refusal over max_cost_usd or the daily cap is not made in this method. It only
            // forwards the limit, the Mcp origin, the segment selection (null means all) and the
            // regenerate flag to GenerateAsync, with no progress callback.
            GenerateResult result = await az.GenerateAsync(project, new GenerateOptions(AudioOrigin.Mcp, max_cost_usd,
                (IReadOnlyCollection<int>?)segments, regenerate), null, ct).ConfigureAwait(false);
            return Out(result);
        }
        catch (Exception ex) when (ex is ArgumentException or DirectoryNotFoundException or JsonException) { return Fail(ex.Message); }
    }

    [McpServerTool(Name = "export", Destructive = false), Description(
        "Join a project into one MP3 or WAV: speech, file= and silence= segments, with the gap (or pause_after) between " +
        "them. Free. Fails, listing which, if any segment isn't generated or has errors. Default output: " +
        "<project>\\exports\\<name>-<time>.<format>.")]
    public async Task<string> Export(
        [Description("project name")] string name,
        [Description("mp3 (default) or wav")] string format = "mp3",
        [Description("override the gap between segments, ms")] int? gap_ms = null,
        [Description("override peak normalization of speech segments")] bool? normalize = null,
        [Description("full output path (optional)")] string? output_path = null,
        CancellationToken ct = default)
    {
        try
        {
            AudioProject project = az.Projects.Load(name);
            // Null gap_ms and normalize go into ExportOptions as null, and format and output_path
            // pass through unchanged. Missing or failed segments are detected inside ExportAsync,
            // not here.
            ExportResult result = await az.ExportAsync(project, new ExportOptions(format, gap_ms, normalize, output_path), ct).ConfigureAwait(false);
            return Out(result);
        }
        catch (Exception ex) when (ex is ArgumentException or DirectoryNotFoundException or IOException or JsonException) { return Fail(ex.Message); }
    }

    [McpServerTool(Name = "export_clips", Destructive = false), Description(
        "Free. Write one numbered audio file per segment (001.wav, 002.wav, ... in script order) plus "
        + "manifest.json and manifest.csv listing each clip's file, duration in seconds, start time if played back to back with the project's gaps, speaker and text. "
        + "Use this to place clips on a video with ffmpeg. Fails, listing which, if any segment isn't generated yet.")]
    public async Task<string> ExportClips(
        [Description("project name")] string name,
        [Description("wav (default) or mp3")] string format = "wav",
        [Description("override the gap between segments used for start times, ms")] int? gap_ms = null,
        [Description("override peak normalization of speech segments")] bool? normalize = null,
        [Description("output folder (optional; default <project>\\exports\\clips-<time>)")] string? output_folder = null,
        CancellationToken ct = default)
    {
        try
        {
            AudioProject project = az.Projects.Load(name);
            // Forwards the same kind of overrides as Export, but names an output folder because
            // one file is written per segment plus the manifests.
            ClipsExportResult result = await az.ExportClipsAsync(project, new ClipsExportOptions(format, gap_ms, normalize, output_folder), ct).ConfigureAwait(false);
            return Out(result);
        }
        catch (Exception ex) when (ex is ArgumentException or DirectoryNotFoundException or IOException or JsonException) { return Fail(ex.Message); }
    }

    [McpServerTool(Name = "splice", Destructive = false), Description(
        "Join existing audio files (any project's exports, recordings, music) without a project. Free, no API calls. " +
        "inputs_json is an array of {\"path\", \"trimStart\", \"trimEnd\", \"gainDb\", \"gapAfterMs\"} (seconds for trims). " +
        "Relative paths resolve against the audio root.")]
    public async Task<string> Splice(
        [Description("JSON array of inputs, e.g. [{\"path\":\"C:\\\\clips\\\\intro.mp3\",\"trimEnd\":1.5,\"gapAfterMs\":300},{\"path\":\"C:\\\\clips\\\\talk.wav\"}]")] string inputs_json,
        [Description("mp3 (default) or wav")] string format = "mp3",
        [Description("full output path (optional; default under the audio root's splices folder)")] string? output_path = null,
        CancellationToken ct = default)
    {
        try
        {
            // Inputs are bound with the shared case-insensitive settings; a JSON null becomes an
            // empty list and is still passed to SpliceAsync.
            List<SpliceInput> inputs = JsonSerializer.Deserialize<List<SpliceInput>>(inputs_json, Json) ?? [];
            // Format and output path are forwarded as given. The defaults under the audio root
            // mentioned in the description are chosen inside SpliceAsync.
            ExportResult result = await az.SpliceAsync(inputs, format, output_path, ct).ConfigureAwait(false);
            return Out(result);
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException or IOException) { return Fail(ex.Message); }
    }

    [McpServerTool(Name = "add_asset", Destructive = false), Description(
        "Copy an audio file into a project's assets folder so the script can use [[file=<name>]]. Returns the name to use.")]
    public string AddAsset(
        [Description("project name")] string name,
        [Description("full path of the file to copy")] string source_path)
    {
        try
        {
            // The project is loaded first, so an unknown project fails before anything is copied.
            AudioProject project = az.Projects.Load(name);
            // A missing source returns an error reply and does not throw.
            if (!File.Exists(source_path)) return Fail("Not found: " + source_path);
            // Creates the assets folder if needed; this does nothing when the folder already
            // exists.
            Directory.CreateDirectory(project.AssetsFolder);
            // The asset keeps the source's file name, so a later file with the same name replaces
            // the earlier one because the copy overwrites.
            string dest = Path.Combine(project.AssetsFolder, Path.GetFileName(source_path));
            File.Copy(source_path, dest, overwrite: true);
            // assetName is the value the script puts in [[file=...]]. info reads the copied file,
            // not the source.
            return Out(new { assetName = Path.GetFileName(dest), path = dest, info = AudioStudio.Info(dest) });
        }
        catch (Exception ex) when (ex is ArgumentException or DirectoryNotFoundException or IOException or UnauthorizedAccessException) { return Fail(ex.Message); }
    }

    [McpServerTool(Name = "preview_voice", Destructive = false, OpenWorld = true), Description(
        "PAID (fractions of a cent, once per voice+text: cached). Speak a sample line in one voice so the person can "
        + "judge it. Returns the WAV path.")]
    public async Task<string> PreviewVoice(
        [Description("openai or azure")] string provider,
        [Description("voice id from list_voices")] string voice,
        [Description("the most this call may spend, in USD (required), e.g. 0.01")] decimal max_cost_usd,
        [Description("text to speak (default: a short sample sentence)")] string? text = null,
        [Description("model id (optional)")] string? model = null,
        [Description("style: OpenAI acting notes or an Azure style name")] string? style = null,
        [Description("speed multiplier, 1 = normal")] double? speed = null,
        [Description("locale, e.g. en-US")] string? language = "en-US",
        CancellationToken ct = default)
    {
        // Builds a throwaway cast member named "Preview" with the provider normalized the same way
        // as in save_project. Nothing is saved to any project.
        CastMember member = new() { Name = "Preview", Provider = provider.Trim().ToLowerInvariant(), Model = model, Voice = voice, Style = style, Speed = speed };
        // Without text, a fixed sample sentence is spoken. Language defaults to en-US, and the
        // limit and Mcp origin are forwarded for the spending check.
        VoicePreviewResult result = await az.PreviewVoiceAsync(member,
            text ?? "Here's how this voice sounds reading a line from your script.", language, AudioOrigin.Mcp,
            max_cost_usd, ct).ConfigureAwait(false);
        return Out(result);
    }

    [McpServerTool(Name = "transcribe", Destructive = false, OpenWorld = true), Description(
        "PAID unless provider=localwhisper (free, on the LAN tower). Transcribe an audio or video file to text. Long files are "
        + "split at quiet points automatically. Saves .txt (and .srt when the model gives timestamps: azure, localwhisper, openai whisper-1) under the "
        + "audio root's transcripts folder. Refuses, sending nothing, if the estimate is over max_cost_usd or past the daily MCP cap.")]
    public async Task<string> Transcribe(
        [Description("full path of the audio/video file")] string path,
        [Description("the most this call may spend, in USD (required; 0 is fine for localwhisper)")] decimal max_cost_usd,
        [Description("openai (default), azure or localwhisper")] string provider = "openai",
        [Description("model; openai: gpt-transcribe (default), gpt-4o-mini-transcribe, whisper-1 (timestamps)")] string? model = null,
        [Description("language/locale, e.g. en-US (optional)")] string? language = null,
        [Description("context hint: names, jargon, topic (helps spelling)")] string? prompt = null,
        [Description("max characters of text to return inline (the full text is in the .txt file)")] int max_chars = 4000,
        CancellationToken ct = default)
    {
        try
        {
            TranscriptionResult result = await az.TranscribeAsync(path,
                new TranscribeOptions(provider, model, language, prompt, AudioOrigin.Mcp, max_cost_usd), null, ct).ConfigureAwait(false);
            // Text up to max_chars is returned whole. Longer text is cut and followed by a note
            // naming the .txt path; 10,000 characters with max_chars 4000 keep the first 4000. A
            // negative max_chars keeps none, through Math.Max.
            string shown = result.Text.Length <= max_chars ? result.Text
                : result.Text[..Math.Max(0, max_chars)] + "... [truncated; full text in " + result.TxtPath + "]";
            // Returns a copy of the result record with the shortened text and no timed segments,
            // which keeps the reply small. Only ArgumentException is turned into an error reply.
            return Out(result with { Text = shown, Segments = [] });
        }
        catch (ArgumentException ex) { return Fail(ex.Message); }
    }

    [McpServerTool(Name = "list_transcriptions", ReadOnly = true), Description(
        "Saved transcriptions, newest first, with their .json paths and a preview.")]
    public string ListTranscriptions([Description("max items (default 20)")] int limit = 20)
        => Out(az.ListTranscripts(Math.Clamp(limit, 1, 200)));

    [McpServerTool(Name = "transcript_to_project", Destructive = false), Description(
        "Turn a saved transcription (.json from transcribe/list_transcriptions) into a new project script, one segment "
        + "per paragraph, for editing and re-voicing. Free. Then save_project with a cast, check_script, generate.")]
    public string TranscriptToProject(
        [Description("the transcription's .json path")] string json_path,
        [Description("new project name")] string name,
        [Description("roughly how many characters per segment (default 500)")] int target_chars = 500)
    {
        try
        {
            (string text, IReadOnlyList<SttSegment> segments) = az.LoadTranscript(json_path);
            // Segment size is clamped to 100..3000 characters; a request of 50 becomes 100.
            string script = AudioStudio.TranscriptToScript(text, segments, Math.Clamp(target_chars, 100, 3000));
            // A new project gets default settings. An existing one is passed null, leaving
            // Projects.Save to decide what happens to its current settings.
            AudioProjectSettings? s = az.Projects.Exists(name) ? null : new AudioProjectSettings();
            // The script written here is the new text built from the transcript.
            AudioProject project = az.Projects.Save(name, script, s);
            return Out(new { folder = project.Folder, report = az.Check(project) });
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or JsonException or InvalidOperationException) { return Fail(ex.Message); }
    }

    [McpServerTool(Name = "audio_info", ReadOnly = true), Description(
        "Duration, sample rate, channels and peak level (dBFS) of an audio file; use it to choose trims.")]
    public static string AudioInfo([Description("full path")] string path)
    {
        // Reads a file directly, with no project involved. The caught types, COMException among
        // them, are the failures this tool reports as an error reply instead of throwing.
        try { return Out(AudioStudio.Info(path)); }
        catch (Exception ex) when (ex is ArgumentException or IOException or FormatException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        { return Fail(ex.Message); }
    }
}
