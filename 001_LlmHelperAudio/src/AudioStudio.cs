using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using LlmHelper.Core.Audio;
using LlmHelper.Core.Audio.Providers;
using NAudio.Wave;

namespace LlmHelper.Audio;

/// <summary>
/// The capability, shared by the MCP tools and the app's Text to Speech page
/// (<b>CONTRACT.md</b> §3). Every tool is "script in, structured report out, no
/// hidden interactivity": fail-fast validation up front, overwrite without
/// asking, progress per segment, partial cache hits reported as "cached", and a
/// timeline manifest on export (principle P14 — unknown intent is a hard error,
/// never a guess).
/// </summary>
public sealed class AudioStudio
{
    private readonly Dictionary<string, ITtsProvider> _providers;
    private readonly Dictionary<string, ISttProvider> _sttProviders;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The canonical format for transcription (<see cref="ISttProvider.SampleRate"/>).</summary>
    public const int SttSampleRate = 16000;

    public AudioStudio(IEnumerable<ITtsProvider> providers, AudioPaths paths, IEnumerable<ISttProvider>? sttProviders = null)
    {
        // Provider ids are case-insensitive. A duplicate id throws here from ToDictionary.
        _providers = providers.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        _sttProviders = (sttProviders ?? []).ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        Paths = paths;
        Projects = new AudioProjectStore(paths);
        Ledger = new SpendLedger(paths);
        Directory.CreateDirectory(paths.Cache);
    }

    /// <summary>Production wiring: every provider plus paths. One HttpClient is
    /// shared across the services that need one.</summary>
    public static AudioStudio CreateDefault(HttpClient? http = null, AudioPaths? paths = null)
    {
        // A single 15-minute timeout applies to every synthesis and transcription request through
        // this client.
        http ??= new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        paths ??= AudioPaths.Default;
        var root = paths;
        return new AudioStudio(
            [
                new OpenAiTtsProvider(http, AudioCredentials.OpenAiKeyAsync),
                new AzureTtsProvider(http, AudioCredentials.AzureAsync),
            ],
            paths,
            [
                new OpenAiSttProvider(http, AudioCredentials.OpenAiKeyAsync),
                new AzureSttProvider(http, AudioCredentials.AzureAsync),
                new LocalWhisperSttProvider(http, () => AudioSettings.Load(root).LocalWhisperBaseUrl),
            ]);
    }

    public AudioPaths Paths { get; }

    public AudioProjectStore Projects { get; }

    public SpendLedger Ledger { get; }

    public AudioSettings Settings => AudioSettings.Load(Paths);

    public IReadOnlyCollection<ITtsProvider> Providers => _providers.Values;

    /// <summary>Which providers exist and whether each has credentials — never
    /// synthesizes (<b>CONTRACT.md</b> §3.3). Offline, instant, free.</summary>
    public async Task<IReadOnlyList<ProviderStatus>> ProviderStatusAsync(CancellationToken ct)
    {
        var list = new List<ProviderStatus>();
        foreach (var p in _providers.Values)
        {
            list.Add(new ProviderStatus(p.Id, await p.HasCredentialsAsync(ct).ConfigureAwait(false),
                                        p.DefaultModel, p.Models));
        }
        return list;
    }

    /// <summary>Voices for one provider, from the 7-day cache unless the caller
    /// refreshes (<b>CONTRACT.md</b> §3.3).</summary>
    public async Task<IReadOnlyList<TtsVoice>> ListVoicesAsync(
        string providerId,
        string? model,
        bool refresh,
        CancellationToken ct)
    {
        var provider = Provider(providerId);
        model = string.IsNullOrWhiteSpace(model) ? provider.DefaultModel : model;
        var file = VoiceCacheFile(provider.Id, model);
        // A cache file older than 7 days, or one that deserializes empty, is refetched.
        // Deserialization errors here throw, unlike CachedVoices.
        if (!refresh && File.Exists(file)
            && File.GetLastWriteTimeUtc(file) > DateTime.UtcNow.AddDays(-7))
        {
            var cached = JsonSerializer.Deserialize<List<TtsVoice>>(
                await File.ReadAllTextAsync(file, ct).ConfigureAwait(false), AudioSettings.Json);
            if (cached is { Count: > 0 })
            {
                return cached;
            }
        }
        var fresh = await provider.ListVoicesAsync(model, ct).ConfigureAwait(false);
        // Written atomically so a concurrent planning read never sees a half-written list.
        AudioPaths.WriteAllTextAtomic(file, JsonSerializer.Serialize(fresh, AudioSettings.Json));
        return fresh;
    }

    private string VoiceCacheFile(string provider, string model)
        => Path.Combine(Paths.Voices, $"{provider}-{model}.json".ToLowerInvariant());

    /// <summary>The same cache, read synchronously for the planning pass: no
    /// network, and <c>null</c> when there is no cache file or it can't be
    /// read.</summary>
    private IReadOnlyList<TtsVoice>? CachedVoices(string provider, string model)
    {
        var file = VoiceCacheFile(provider, model);
        if (!File.Exists(file))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<List<TtsVoice>>(File.ReadAllText(file), AudioSettings.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private ITtsProvider Provider(string id)
    {
        if (!_providers.TryGetValue(id, out var provider))
        {
            throw new ArgumentException($"Unknown provider '{id}'. Known: {string.Join(", ", _providers.Keys)}.");
        }
        return provider;
    }

    // ---------------------------------------------------------------------
    // Planning: one pure pass that both check and generate share.
    // ---------------------------------------------------------------------

    /// <summary>A cached clip lives at <c>{assets}/cache/{CacheKey}.wav</c>.</summary>
    private List<Planned> Plan(AudioProject project)
    {
        // Plan touches only the local disk (cached voice lists, cached clips, asset files), so
        // Check can call it with no network and no spend.
        var segments = ScriptParser.Parse(project.Script);
        var resolved = CastResolver.Resolve(segments, project.Settings);
        var plan = new List<Planned>(resolved.Count);
        foreach (var r in resolved)
        {
            var errors = new List<string>(r.Errors);
            switch (r.Segment.Kind)
            {
                case SegmentKind.Speech:
                {
                    if (r.Request is not { } request)
                    {
                        plan.Add(new Planned(r, null, null, null, null, errors));
                        break;
                    }
                    // A provider named by the script but not registered blocks only that segment;
                    // the rest of the plan is still built.
                    if (!_providers.TryGetValue(request.Provider, out var provider))
                    {
                        errors.Add($"Line {r.Segment.SourceLine}: unknown provider '{request.Provider}'. "
                                   + $"Known: {string.Join(", ", _providers.Keys)}.");
                        plan.Add(new Planned(r, null, null, null, null, errors));
                        break;
                    }
                    var model = string.IsNullOrWhiteSpace(request.Model) ? provider.DefaultModel : request.Model;
                    errors.AddRange(provider.Validate(request).Select(e => $"Line {r.Segment.SourceLine}: {e}"));
                    // The voice is checked only if a list is already cached —
                    // planning never blocks on a synthesizer that isn't reachable.
                    var voices = CachedVoices(provider.Id, model);
                    if (voices is { Count: > 0 })
                    {
                        var voice = voices.FirstOrDefault(v =>
                            v.Id.Equals(request.Voice, StringComparison.OrdinalIgnoreCase));
                        if (voice is null)
                        {
                            errors.Add($"Line {r.Segment.SourceLine}: {provider.Id} has no voice "
                                       + $"'{request.Voice}' (see list_voices).");
                        }
                        else if (!string.IsNullOrWhiteSpace(request.Style)
                                 && provider.Id == "azure"
                                 && voice.Styles.Count > 0
                                 && !voice.Styles.Contains(request.Style.Trim(), StringComparer.OrdinalIgnoreCase))
                        {
                            errors.Add($"Line {r.Segment.SourceLine}: {voice.Id} has no style "
                                       + $"'{request.Style}'. Styles: {string.Join(", ", voice.Styles)}.");
                        }
                    }
                    // The clip path is derived from request and model. An identical line in
                    // another project reuses the same cached WAV.
                    var cachePath = Path.Combine(Paths.Cache,
                        $"{AudioCacheKey.Compute(request, model)}.wav");
                    plan.Add(new Planned(r, provider, model, cachePath, null, errors));
                    break;
                }
                case SegmentKind.File:
                {
                    var resolvedPath = ResolveAssetPath(project, r.Segment.Get("file"));
                    if (resolvedPath is null)
                    {
                        errors.Add($"Line {r.Segment.SourceLine}: file '{r.Segment.Get("file")}' not found "
                                   + $"(looked in {project.AssetsFolder} and {project.Folder}, or give a full path).");
                    }
                    plan.Add(new Planned(r, null, null, null, resolvedPath, errors));
                    break;
                }
                default:
                    plan.Add(new Planned(r, null, null, null, null, errors));
                    break;
            }
        }
        return plan;
    }

    private static string? ResolveAssetPath(AudioProject project, string file)
    {
        // A rooted path is used as given. A relative one is tried under the assets folder first,
        // then the project folder.
        if (Path.IsPathRooted(file))
        {
            return File.Exists(file) ? file : null;
        }
        foreach (var folder in new[] { project.AssetsFolder, project.Folder })
        {
            var path = Path.GetFullPath(Path.Combine(folder, file));
            if (File.Exists(path))
            {
                return path;
            }
        }
        return null;
    }

    // ---------------------------------------------------------------------
    // audio_check_script: metadata only, free, instant.
    // ---------------------------------------------------------------------

    /// <summary>Per-segment lines, voices, models, character counts and a cost
    /// estimate. Makes no network request and writes nothing (<b>CONTRACT.md</b> §3).</summary>
    public ScriptReport Check(AudioProject project)
    {
        var plan = Plan(project);
        var rows = new List<SegmentReport>(plan.Count);
        foreach (var p in plan)
        {
            var s = p.Segment;
            var request = p.Resolved.Request;
            var cached = p.IsCached;
            double? seconds = null;
            if (cached)
            {
                seconds = WavSeconds(p.CachePath!);
            }
            else if (s.Kind == SegmentKind.Silence)
            {
                // Silence is given in milliseconds: 1500 becomes 1.5 s. A missing value gives 0.
                seconds = (s.GetDouble("silence") ?? 0) / 1000.0;
            }
            // Only uncached, resolvable speech contributes cost. Cached, silence and file segments
            // estimate zero.
            var cost = s.Kind == SegmentKind.Speech && !cached && p.Provider is not null && request is not null
                ? p.Provider.EstimateUsd(request)
                : 0m;
            rows.Add(new SegmentReport(
                s.Index,
                s.SourceLine,
                s.Kind.ToString().ToLowerInvariant(),
                s.Speaker ?? p.Resolved.Member?.Name,
                p.Provider?.Id,
                p.Model,
                request?.Voice,
                s.Text.Length,
                cached,
                cost,
                seconds,
                p.FilePath ?? s.Get("file"),
                Preview(s),
                p.Errors,
                s.Notes,
                cached ? p.CachePath : null));
        }
        // Blocked speech is counted in the error total but excluded from the pending count and
        // cost.
        var pendingSpeech = rows.Where(r => r.Kind == "speech" && !r.Cached && r.Errors.Count == 0).ToList();
        return new ScriptReport(
            project.Name,
            rows,
            rows.Count(r => r.Errors.Count > 0),
            pendingSpeech.Count,
            pendingSpeech.Sum(r => r.EstimateUsd),
            rows.Where(r => r.Cached).Sum(r => r.Seconds ?? 0));
    }

    /// <summary>
    /// Speech text longer than 60 characters is cut to 60 and ends with "...".
    /// </summary>
    private static string Preview(ScriptSegment s) => s.Kind switch
    {
        SegmentKind.File => "[file] " + s.Get("file"),
        SegmentKind.Silence => "[silence " + s.Get("silence") + " ms]",
        _ => s.Text.Length <= 60 ? s.Text.ReplaceLineEndings(" ")
            : s.Text[..60].ReplaceLineEndings(" ") + "...",
    };

    private static double WavSeconds(string path)
    {
        try
        {
            using var wav = new WaveFileReader(path);
            return wav.TotalTime.TotalSeconds;
        }
        catch (Exception ex) when (ex is IOException or FormatException)
        {
            // Also returned for a cached file that is unreadable, so Check still reports the row.
            return 0; // metadata only — a corrupt cache file is reported, not fatal
        }
    }

    // ---------------------------------------------------------------------
    // audio_generate: the only synthesis step that spends money.
    // ---------------------------------------------------------------------

    /// <summary>Synthesizes the uncached speech segments. Nothing is sent until
    /// the whole estimate is known and within every cap; a refusal sends nothing
    /// and spends nothing (<b>CONTRACT.md</b> §3 — the daily cap is a hard gate).</summary>
    public async Task<GenerateResult> GenerateAsync(
        AudioProject project,
        GenerateOptions options,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // One gate serializes generate, export, splice and transcribe across this instance, so two
        // runs never write the same cache files or check caps against the same stale ledger total.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await GenerateCoreAsync(project, options, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<GenerateResult> GenerateCoreAsync(
        AudioProject project,
        GenerateOptions options,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // Read before any synthesis so the cap check compares against what was spent prior to this
        // run.
        var spentBefore = Ledger.TodayUsd(AudioOrigin.Mcp);
        var settings = Settings;
        var plan = Plan(project);
        var rows = new List<GeneratedSegment>();
        var todo = new List<Planned>();
        foreach (var p in plan.Where(p => p.Segment.Kind == SegmentKind.Speech))
        {
            if (options.Segments is not null && !options.Segments.Contains(p.Segment.Index))
            {
                continue;
            }
            if (p.Blocked)
            {
                rows.Add(new GeneratedSegment(p.Segment.Index, "blocked", null, 0m, string.Join(" ", p.Errors)));
            }
            else if (p.IsCached && !options.Regenerate)
            {
                rows.Add(new GeneratedSegment(p.Segment.Index, "cached", WavSeconds(p.CachePath!), 0m, null));
            }
            else
            {
                todo.Add(p);
            }
        }
        // Summed before the empty check so the Result helper can report the estimate on every
        // return path. It includes regenerated segments that are already cached.
        var estimate = todo.Sum(p => p.Provider!.EstimateUsd(p.Resolved.Request!));
        if (todo.Count == 0)
        {
            return Result(null, 0m, false);
        }
        // MCP callers must state a ceiling even when the daily cap would allow the run. Any other
        // origin may omit it and is then checked only against a ceiling it chose to give.
        if (options.Origin == AudioOrigin.Mcp && options.MaxCostUsd is null)
        {
            return Result("max_cost_usd is required for MCP generation.", 0m, false);
        }
        if (options.MaxCostUsd is { } ceiling && estimate > ceiling)
        {
            return Result(
                $"Estimated {SpendLedger.Usd(estimate)} is over max_cost_usd {SpendLedger.Usd(ceiling)}; nothing was sent.",
                0m, false);
        }
        // The daily cap is compared against today's MCP ledger total, not this run's ceiling. It
        // applies only to MCP-origin runs; other origins are never stopped by it.
        if (options.Origin == AudioOrigin.Mcp && spentBefore + estimate > settings.McpDailyCapUsd)
        {
            return Result(
                $"Estimated {SpendLedger.Usd(estimate)} would take today's MCP spend from {SpendLedger.Usd(spentBefore)} past "
                + $"the {SpendLedger.Usd(settings.McpDailyCapUsd)} daily cap (settings.json: mcpDailyCapUsd); nothing was sent.",
                0m, false);
        }
        // Every provider in the batch must have credentials before the first request is sent. A
        // single missing key refuses the whole run, so no partial spend results.
        foreach (var provider in todo.Select(p => p.Provider!).Distinct())
        {
            if (!await provider.HasCredentialsAsync(ct).ConfigureAwait(false))
            {
                return Result(provider.Id == "azure"
                    ? "No Azure Speech key: save AzureSpeechKey and AzureRegion in TranscriptionHelper "
                      + "(or Workbench → Transcription) first; nothing was sent."
                    : "No " + provider.Id + " key: set OPENAI_API_KEY (user environment variable) or save the "
                      + "OpenAi key in LlmHelper → API Keys; nothing was sent.", 0m, false);
            }
        }
        decimal spent = 0m;
        foreach (var p in todo)
        {
            // Cancellation is polled between segments and returns the spend so far rather than
            // throwing. A cancel during a request is caught separately below.
            if (ct.IsCancellationRequested)
            {
                return Result(null, spent, true);
            }
            var request = p.Resolved.Request! with { Model = p.Model! };
            var provider = p.Provider!;
            progress?.Report($"Segment {p.Segment.Index} (line {p.Segment.SourceLine}): {provider.Id} {request.Voice}...");
            try
            {
                var result = await provider.SynthesizeAsync(request, ct).ConfigureAwait(false);
                // The clip is written to its cache path before the cost is recorded. The cache key
                // depends on request and model, so a later plan sees the segment as cached even if
                // the ledger write fails.
                var samples = PcmAudio.FromTtsResult(result);
                PcmAudio.WriteWav(p.CachePath!, samples);
                var duration = PcmAudio.Duration(samples);
                // Actual cost comes from the synthesized duration, so it can differ from the
                // estimate that passed the caps.
                var cost = provider.ActualUsd(request, duration);
                spent += cost;
                Ledger.Record(options.Origin, provider.Id, cost, $"{project.Name} #{p.Segment.Index}");
                rows.Add(new GeneratedSegment(p.Segment.Index, "generated",
                    Math.Round(duration.TotalSeconds, 2), cost, null));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The token was cancelled during this segment, so its clip may or may not be on
                // disk. Only segments that completed carry ledger entries and count toward the
                // returned spend.
                return Result(null, spent, true); // this segment's spend was never recorded
            }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException or FormatException
                                           or OperationCanceledException)
            {
                // One failing segment, a request timeout included, becomes an "error" row and the
                // loop continues. Nothing is recorded in the ledger for it.
                rows.Add(new GeneratedSegment(p.Segment.Index, "error", null, 0m, ex.Message));
            }
        }
        return Result(null, spent, false);

        // Rows are sorted by segment index because blocked and cached rows are added before
        // generated ones.
        GenerateResult Result(string? refused, decimal usd, bool cancelled) => new(
            project.Name,
            rows.OrderBy(r => r.Index).ToList(),
            estimate,
            usd,
            refused,
            Ledger.TodayUsd(AudioOrigin.Mcp),
            settings.McpDailyCapUsd,
            cancelled);
    }

    // ---------------------------------------------------------------------
    // audio_export / audio_splice: one PCM pipeline.
    // ---------------------------------------------------------------------

    /// <summary>Assembles every segment in order into one file. Nothing is
    /// generated here: every speech segment must already be cached, because a
    /// paid operation runs only through <see cref="GenerateAsync"/>
    /// (<b>CONTRACT.md</b> §3).</summary>
    public async Task<ExportResult> ExportAsync(
        AudioProject project,
        ExportOptions options,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var plan = Plan(project);
            var problems = ExportProblems(plan);
            if (problems.Count > 0)
            {
                return new ExportResult(null, 0, problems);
            }
            // Per-call values override the project's normalize and gap settings only when given.
            var clips = BuildClips(plan, options.Normalize ?? project.Settings.Normalize, options.GapMs ?? project.Settings.GapMs, ct);
            var pieces = new List<float[]>();
            // A pause is inserted only between clips, never after the last one.
            for (int i = 0; i < clips.Count; i++)
            {
                pieces.Add(clips[i].Samples);
                if (i < clips.Count - 1)
                {
                    pieces.Add(PcmAudio.Silence(clips[i].PauseAfterMs));
                }
            }
            var all = PcmAudio.Concat(pieces);
            var format = NormalizeFormat(options.Format);
            // The second-resolution timestamp separates exports. Two in the same second overwrite
            // each other.
            var path = options.OutputPath ?? Path.Combine(
                project.ExportsFolder,
                $"{project.Name}-{DateTime.Now:yyyyMMdd-HHmmss}.{format}");
            return Write(path, all, format);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Per-segment clips plus a manifest with start times — the seam
    /// for a video editor (use case 29.2, <b>CONTRACT.md</b> §3.7).</summary>
    public async Task<ClipsExportResult> ExportClipsAsync(
        AudioProject project,
        ClipsExportOptions options,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var plan = Plan(project);
            var problems = ExportProblems(plan);
            if (problems.Count > 0)
            {
                return new ClipsExportResult(null, null, null, [], 0, problems);
            }
            var format = NormalizeFormat(options.Format);
            var folder = options.OutputFolder
                ?? Path.Combine(project.ExportsFolder, $"clips-{DateTime.Now:yyyyMMdd-HHmmss}");
            Directory.CreateDirectory(folder);

            var clips = BuildClips(plan, options.Normalize ?? project.Settings.Normalize, options.GapMs ?? project.Settings.GapMs, ct);

            var entries = new List<ClipEntry>();
            var problems2 = new List<string>();
            double start = 0;
            int speechCount = 0;
            for (int i = 0; i < clips.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (p, samples, pause) = clips[i];
                var s = p.Segment;
                var seconds = Math.Round(PcmAudio.Duration(samples).TotalSeconds, 3);
                string? file = null;
                if (s.Kind != SegmentKind.Silence)
                {
                    speechCount++;
                    // Numbering counts only non-silence clips: 001, 002 and so on. Silence entries
                    // have no file and still advance start.
                    file = $"{speechCount:000}.{format}";
                    var exported = Write(Path.Combine(folder, file), samples, format);
                    if (exported.Problems.Count > 0)
                    {
                        problems2.AddRange(exported.Problems);
                        // The manifest records the actual file written, which can be .wav after an
                        // MP3 fallback.
                        file = Path.GetFileName(exported.Path); // .mp3 became .wav
                    }
                }
                var gap = i < clips.Count - 1 ? pause / 1000.0 : 0;
                var (speechStart, speechEnd) = s.Kind == SegmentKind.Silence
                    ? (null, null)
                    : PcmAudio.SoundBounds(samples);
                entries.Add(new ClipEntry(
                    s.Index,
                    file,
                    s.Kind.ToString().ToLowerInvariant(),
                    s.Speaker ?? p.Resolved.Member?.Name,
                    seconds,
                    Math.Round(start, 3),
                    gap,
                    s.Kind == SegmentKind.Speech ? s.Text : s.Get("file"),
                    speechStart,
                    speechEnd));
                // Start advances by the rounded clip length plus the gap, so manifest times add up
                // exactly.
                start += seconds + gap;
            }

            var manifest = new ClipsManifest(
                project.Name, format, 24000, Math.Round(start, 3), entries);
            var manifestPath = Path.Combine(folder, "manifest.json");
            AudioPaths.WriteAllTextAtomic(manifestPath, JsonSerializer.Serialize(manifest, AudioSettings.Json));
            var csvPath = Path.Combine(folder, "manifest.csv");
            var csv = new List<string>
            {
                "index,file,kind,speaker,seconds,start_seconds,gap_after_seconds,text,speech_start_seconds,speech_end_seconds"
            };
            csv.AddRange(entries.Select(e =>
                string.Join(',',
                    e.Index.ToString(CultureInfo.InvariantCulture),
                    Csv(e.File),
                    e.Kind,
                    Csv(e.Speaker),
                    e.Seconds.ToString("0.###", CultureInfo.InvariantCulture),
                    e.StartSeconds.ToString("0.###", CultureInfo.InvariantCulture),
                    e.GapAfterSeconds.ToString("0.###", CultureInfo.InvariantCulture),
                    Csv(e.Text),
                    e.SpeechStartSeconds?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty,
                    e.SpeechEndSeconds?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty)));
            // CSV rows end in CRLF per RFC 4180, including the last one.
            AudioPaths.WriteAllTextAtomic(csvPath, string.Join("\r\n", csv) + "\r\n");

            return new ClipsExportResult(folder, manifestPath, csvPath, entries,
                Math.Round(start, 3), problems2);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>CSV field per RFC 4180: always quoted, inner quotes doubled.</summary>
    private static string Csv(string? value)
        => value is null ? string.Empty : "\"" + value.ReplaceLineEndings(" ").Replace("\"", "\"\"") + "\"";

    /// <summary>Why an export can't run yet (<see cref="ExportAsync"/> refuses
    /// rather than invent audio); empty when every segment is ready.</summary>
    private static List<string> ExportProblems(List<Planned> plan)
    {
        var problems = new List<string>();
        foreach (var p in plan)
        {
            if (p.Blocked)
            {
                problems.Add($"#{p.Segment.Index} (line {p.Segment.SourceLine}): {string.Join(" ", p.Errors)}");
            }
            else if (p.Segment.Kind == SegmentKind.Speech && !p.IsCached)
            {
                problems.Add($"#{p.Segment.Index} (line {p.Segment.SourceLine}): not generated yet.");
            }
        }
        // An empty script is refused, so export never writes a zero-length file.
        if (plan.Count == 0)
        {
            problems.Add("The script has no segments.");
        }
        return problems;
    }

    /// <summary>Samples and pause after each segment, in script order: speech and
    /// file clips (processed the same way for both exports) and the segment's
    /// pause. Checks <paramref name="ct"/> before reading each clip — the gap
    /// list already gates the export, so nothing slow or spending happens here.</summary>
    private static List<(Planned Planned, float[] Samples, int PauseAfterMs)> BuildClips(
        List<Planned> plan,
        bool normalize,
        int gapMs,
        CancellationToken ct)
    {
        var clips = new List<(Planned, float[], int)>(plan.Count);
        foreach (var p in plan)
        {
            ct.ThrowIfCancellationRequested();
            var s = p.Segment;
            float[] samples;
            switch (s.Kind)
            {
                case SegmentKind.Speech:
                    samples = PcmAudio.ReadFile(p.CachePath!);
                    break;
                case SegmentKind.File:
                    samples = PcmAudio.ReadFile(p.FilePath!);
                    break;
                default:
                    samples = PcmAudio.Silence((int)(s.GetDouble("silence") ?? 0));
                    break;
            }
            // Trimming applies to file clips only.
            if (s.Kind == SegmentKind.File)
            {
                samples = PcmAudio.Trim(samples, s.GetDouble("trim_start") ?? 0, s.GetDouble("trim_end") ?? 0);
            }
            // An explicit gain_db overrides normalization, even for speech.
            if (s.GetDouble("gain_db") is { } gain)
            {
                samples = PcmAudio.Gain(samples, gain);
            }
            else if (normalize && s.Kind == SegmentKind.Speech)
            {
                samples = PcmAudio.NormalizePeak(samples);
            }
            // pause_after is in milliseconds and falls back to the project or option gap.
            clips.Add((p, samples, (int)(s.GetDouble("pause_after") ?? gapMs)));
        }
        return clips;
    }

    /// <summary>audio_splice: ordered clips and pauses into one file (use case
    /// 29.3), with optional per-clip trim and gain.</summary>
    public async Task<ExportResult> SpliceAsync(
        IReadOnlyList<SpliceInput> inputs,
        string format,
        string? outputPath,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var problems = new List<string>();
            var resolved = inputs.Select(i => i with
            {
                Path = Path.IsPathRooted(i.Path) ? i.Path : Path.GetFullPath(Path.Combine(Paths.Root, i.Path)),
            }).ToList();
            foreach (var missing in resolved.Where(i => !File.Exists(i.Path)))
            {
                problems.Add("Not found: " + missing.Path);
            }
            // Missing files and an empty list are both reported together before any audio is read.
            if (resolved.Count == 0)
            {
                problems.Add("No inputs.");
            }
            if (problems.Count > 0)
            {
                return new ExportResult(null, 0, problems);
            }

            var pieces = new List<float[]>();
            foreach (var input in resolved)
            {
                ct.ThrowIfCancellationRequested();
                var samples = PcmAudio.ReadFile(input.Path);
                samples = PcmAudio.Trim(samples, input.TrimStart, input.TrimEnd);
                // Gains under 0.001 dB are treated as none and skip the sample copy.
                if (Math.Abs(input.GainDb) > 0.001)
                {
                    samples = PcmAudio.Gain(samples, input.GainDb);
                }
                pieces.Add(samples);
                if (input.GapAfterMs > 0)
                {
                    pieces.Add(PcmAudio.Silence(input.GapAfterMs));
                }
            }

            var fmt = NormalizeFormat(format);
            var path = outputPath ?? Path.Combine(Paths.Splices, $"splice-{DateTime.Now:yyyyMMdd-HHmmss}.{fmt}");
            return Write(path, PcmAudio.Concat(pieces), fmt);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>WAV always; MP3 where the platform can encode it, otherwise WAV
    /// at the same path with a note (<b>CONTRACT.md</b> §2 MP3 ... silently wrong is not an option).</summary>
    private ExportResult Write(string path, float[] samples, string format)
    {
        // Creates the output folder. GetFullPath ensures a bare file name still yields a
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (format == "mp3")
        {
            try
            {
                PcmAudio.WriteMp3(path, samples, Settings.Mp3BitrateKbps);
            }
            catch (NotSupportedException ex)
            {
                // On an MP3 encoding failure the same samples go to a .wav beside the requested
                // path, and the note explains why.
                var fallback = Path.ChangeExtension(path, ".wav");
                PcmAudio.WriteWav(fallback, samples);
                var d = PcmAudio.Duration(samples);
                return new ExportResult(fallback, Math.Round(d.TotalSeconds, 2),
                    [ex.Message + " Wrote WAV instead."]);
            }
        }
        else
        {
            PcmAudio.WriteWav(path, samples);
        }
        var duration = PcmAudio.Duration(samples);
        return new ExportResult(path, Math.Round(duration.TotalSeconds, 2), []);
    }

    private static string NormalizeFormat(string format)
    {
        // A null format defaults to mp3. ".WAV" and " wav" are both accepted.
        var f = (format ?? "mp3").Trim().TrimStart('.').ToLowerInvariant();
        return f switch
        {
            "wav" => "wav",
            "mp3" => "mp3",
            _ => throw new ArgumentException($"Format '{f}' isn't supported; use mp3 or wav."),
        };
    }

    /// <summary>Duration and peak level of one file (<b>CONTRACT.md</b> §3).</summary>
    public static AudioFileInfo Info(string path)
    {
        using var reader = new AudioFileReader(path);
        var format = reader.WaveFormat;
        var seconds = reader.TotalTime.TotalSeconds;
        // The buffer holds one second of interleaved samples.
        var buffer = new float[format.SampleRate * format.Channels];
        float peak = 0;
        int n;
        while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < n; i++)
            {
                peak = Math.Max(peak, Math.Abs(buffer[i]));
            }
        }
        // Full scale, peak 1.0, gives 0 dB; 0.5 gives -6.0 dB. Pure silence reports -120 instead
        // of negative infinity.
        var db = peak <= 0f ? -120 : Math.Round(20.0 * Math.Log10(peak), 1);
        return new AudioFileInfo(path, Math.Round(seconds, 3), format.SampleRate, format.Channels, db);
    }

    // ---------------------------------------------------------------------
    // Transcription (<b>CONTRACT.md</b> §3.8): the same gate as generation —
    // cache check (a no-op here, transcription has no cache key), estimate,
    // caps, ledger, progress — against the speech-to-text providers.
    // ---------------------------------------------------------------------

    public IReadOnlyCollection<ISttProvider> SttProviders => _sttProviders.Values;

    /// <summary>Which speech-to-text providers exist and whether each has
    /// credentials — no transcription, nothing cached.</summary>
    public async Task<IReadOnlyList<SttProviderStatus>> SttProviderStatusAsync(CancellationToken ct)
    {
        var list = new List<SttProviderStatus>();
        foreach (var p in _sttProviders.Values)
        {
            list.Add(new SttProviderStatus(p.Id, await p.HasCredentialsAsync(ct).ConfigureAwait(false),
                                           p.DefaultModel, p.Models, p.MaxChunk));
        }
        return list;
    }

    /// <summary>Synthesizes one throwaway line with the given cast member —
    /// "draw a concept" (<b>CONTRACT.md</b> §3, Voice Casting): the member's
    /// saved voice, speed and delivery exactly as the timeline would use them,
    /// through the same cache, spend cap and providers every other speech
    /// operation has. Cost, honestly: one request; a voice already cached for
    /// this member, text and settings costs nothing and sends nothing.</summary>
    public async Task<VoicePreviewResult> PreviewVoiceAsync(
        CastMember member,
        string text,
        string? language,
        AudioOrigin origin,
        decimal? maxCostUsd,
        CancellationToken ct)
    {
        // The member becomes the single default cast member, so an unattributed preview line
        // resolves to this voice.
        var settings = new AudioProjectSettings
        {
            Cast = [member with { Name = "Preview", IsDefault = true }],
            Language = language,
        };
        // A throwaway: never saved, so its folder is where previews land instead
        // of where assets belong.
        var project = new AudioProject("preview", Paths.Root, text.Trim(), settings);
        // Validation runs first so a bad voice or style comes back as an error without reaching
        // the spend gates.
        var errors = Check(project).Segments.SelectMany(s => s.Errors).ToList();
        if (errors.Count > 0)
        {
            return new VoicePreviewResult(null, false, 0, null, string.Join(" ", errors));
        }
        // Segments is null, so the one speech segment is generated, and Regenerate is false, so an
        // existing cached clip costs nothing.
        var result = await GenerateAsync(project, new GenerateOptions(origin, maxCostUsd, null, false), null, ct)
            .ConfigureAwait(false);
        if (result.Refused is not null)
        {
            return new VoicePreviewResult(null, false, 0, result.Refused, null);
        }
        // Single() assumes the script parsed to exactly one speech segment. A blocked segment
        // returns a "blocked" row, which is neither "error" nor "cached".
        var row = result.Segments.Single();
        return row.Status == "error"
            ? new VoicePreviewResult(null, false, 0, null, row.Error)
            : new VoicePreviewResult(Check(project).Segments.Single().CachePath, row.Status == "cached", row.CostUsd, null, null);
    }

    private ISttProvider SttProvider(string id)
    {
        if (!_sttProviders.TryGetValue(id, out var provider))
        {
            throw new ArgumentException(
                $"Unknown transcription provider '{id}'. Known: {string.Join(", ", _sttProviders.Keys)}.");
        }
        return provider;
    }

    /// <summary>Duration of a file NAudio can read, for the spend estimate
    /// before a file is decoded; <c>null</c> when it can't be read.</summary>
    public static TimeSpan? ProbeDuration(string path)
    {
        try
        {
            using var reader = new AudioFileReader(path);
            return reader.TotalTime;
        }
        catch (Exception ex) when (ex is COMException or DllNotFoundException or InvalidOperationException or FormatException or ArgumentException or IOException)
        {
            return null; // caller reports "file not readable"
        }
    }

    /// <summary>What <see cref="TranscribeAsync"/> would charge for this much
    /// audio — card Estimate, no I/O.</summary>
    public decimal EstimateTranscription(string providerId, string? model, TimeSpan duration)
        => SttCost.Estimate(SttProvider(providerId), model, duration);

    /// <summary>Transcribes <paramref name="sourcePath"/> (16 kHz mono
    /// internally). Nothing is sent until the estimate is known and within
    /// every cap; a refusal sends nothing and spends nothing — the generation
    /// contract on this operation. Per-part provider failures come back as
    /// problems over whatever parts succeeded.</summary>
    public async Task<TranscriptionResult> TranscribeAsync(
        string sourcePath,
        TranscribeOptions options,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await TranscribeCoreAsync(sourcePath, options, progress, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<TranscriptionResult> TranscribeCoreAsync(
        string sourcePath,
        TranscribeOptions options,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        var provider = SttProvider(options.Provider);
        var model = string.IsNullOrWhiteSpace(options.Model) ? provider.DefaultModel : options.Model.Trim();
        if (provider.Models.FirstOrDefault(m => m.Id.Equals(model, StringComparison.OrdinalIgnoreCase)) is null)
        {
            return Result(null, [$"{provider.Id} has no model '{model}'. Models: {string.Join(", ", provider.Models.Select(m => m.Id))}."]);
        }
        if (!File.Exists(sourcePath))
        {
            return Result(null, ["Not found: " + sourcePath]);
        }
        if (!await provider.HasCredentialsAsync(ct).ConfigureAwait(false))
        {
            return Result(provider.Id == "azure"
                ? "No Azure Speech key: save AzureSpeechKey and AzureRegion in TranscriptionHelper "
                  + "(or Workbench → Transcription) first; nothing was sent."
                : "No " + provider.Id + " key: set OPENAI_API_KEY (user environment variable) or save the "
                  + "OpenAi key in LlmHelper → API Keys; nothing was sent.");
        }
        var settings = Settings;
        progress?.Report($"Reading {Path.GetFileName(sourcePath)}...");
        float[] samples;
        try
        {
            var ffmpeg = Ffmpeg.Resolve(settings);
            // Decoding runs off the calling thread and resamples to 16 kHz mono, so the duration
            // and chunk math below are in those samples.
            samples = await Task.Run(() => PcmAudio.ReadFile(sourcePath, SttSampleRate, ffmpeg), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or IOException)
        {
            return Result(null, [ex.Message]);
        }
        // Example: 960,000 samples at 16000 Hz is 60 s. The estimate uses the decoded length, not
        // the container's reported duration.
        var duration = TimeSpan.FromSeconds(samples.Length / (double)SttSampleRate);
        var estimate = SttCost.Estimate(provider, model, duration);
        // A free estimate (for example a zero-priced provider) needs no ceiling even from MCP.
        if (options.Origin == AudioOrigin.Mcp && options.MaxCostUsd is null && estimate > 0)
        {
            return Result("max_cost_usd is required for MCP transcription.", [], duration.TotalSeconds, estimate);
        }
        if (options.MaxCostUsd is { } ceiling && estimate > ceiling)
        {
            return Result(
                $"Estimated {SpendLedger.Usd(estimate)} for {duration.TotalMinutes:0.#} min is over max_cost_usd "
                + $"{SpendLedger.Usd(ceiling)}; nothing was sent.", [], duration.TotalSeconds, estimate);
        }
        var spentBefore = Ledger.TodayUsd(AudioOrigin.Mcp);
        if (options.Origin == AudioOrigin.Mcp && spentBefore + estimate > settings.McpDailyCapUsd)
        {
            return Result(
                $"Estimated {SpendLedger.Usd(estimate)} would take today's MCP spend from {SpendLedger.Usd(spentBefore)} past "
                + $"the {SpendLedger.Usd(settings.McpDailyCapUsd)} daily cap; nothing was sent.", [], duration.TotalSeconds, estimate);
        }

        var chunks = SplitAtQuietPoints(samples, SttSampleRate, provider.MaxChunk);
        var texts = new List<string>();
        var segments = new List<SttSegment>();
        var problems = new List<string>();
        decimal spent = 0m;
        var tempDir = Path.Combine(Path.GetTempPath(), "llmhelper-audio-stt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            for (int i = 0; i < chunks.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (start, length) = chunks[i];
                var path = Path.Combine(tempDir, $"chunk{i + 1:000}.wav");
                // Each chunk is copied into its own WAV in a per-call temp folder, so parallel
                // callers or leftovers never share file names.
                PcmAudio.WriteWav(path, samples.AsSpan(start, length).ToArray(), SttSampleRate);
                // Offset in seconds of this chunk within the whole file. Adding it to provider
                // timestamps makes them global.
                var offset = start / (double)SttSampleRate;
                progress?.Report($"Transcribing part {i + 1} of {chunks.Count} ({provider.Id} {model})...");
                try
                {
                    var result = await provider.TranscribeAsync(
                        new SttRequest(path, model, options.Language, options.Prompt), ct).ConfigureAwait(false);
                    // The charge is estimated from this chunk's length and recorded only after the
                    // provider call succeeds. A failed part costs nothing in the ledger.
                    var cost = SttCost.Estimate(provider, model, TimeSpan.FromSeconds(length / (double)SttSampleRate));
                    spent += cost;
                    if (cost > 0)
                    {
                        Ledger.Record(options.Origin, provider.Id, cost,
                            $"transcribe {Path.GetFileName(sourcePath)} part {i + 1}");
                    }
                    if (!string.IsNullOrWhiteSpace(result.Text))
                    {
                        texts.Add(result.Text.Trim());
                    }
                    // Example: a segment at 4.2 s in a chunk starting at sample 9,600,000 (600 s)
                    // becomes 604.2 s.
                    segments.AddRange(result.Segments.Select(s => s with { Start = s.Start + offset, End = s.End + offset }));
                }
                // A request timeout is a failed part too; only the caller's own cancel ends the loop.
                catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException or System.Text.Json.JsonException
                                           || (ex is OperationCanceledException && !ct.IsCancellationRequested))
                {
                    problems.Add($"Part {i + 1} ({TimeSpan.FromSeconds(offset):hh\\:mm\\:ss}): {ex.Message}");
                }
            }
        }
        finally
        {
            // Cleanup failures are ignored so they never mask the transcription result.
            try { Directory.Delete(tempDir, true); } catch (IOException) { /* temp cleans up by itself */ }
        }

        var text = string.Join("\n\n", texts);
        // With no text and at least one problem, no artifacts are written. With no text and no
        // problems, empty files are still saved.
        if (text.Length == 0 && problems.Count > 0)
        {
            // Nothing succeeded: the spend (if any) is already in the ledger.
            return new TranscriptionResult(sourcePath, provider.Id, model, duration.TotalSeconds,
                                           estimate, spent, string.Empty, [], null, null, null, null, problems);
        }
        Directory.CreateDirectory(Paths.Transcripts);
        // The timestamp suffix keeps repeat transcriptions of one source from overwriting each
        // other.
        var stem = Path.Combine(Paths.Transcripts, $"{SafeStem(sourcePath)}-{provider.Id}-{DateTime.Now:yyyyMMdd-HHmmss}");
        AudioPaths.WriteAllTextAtomic(stem + ".txt", text + Environment.NewLine);
        string? srt = null;
        if (segments.Count > 0)
        {
            srt = stem + ".srt";
            AudioPaths.WriteAllTextAtomic(srt, SrtWriter.Write(segments));
        }
        var saved = new SavedTranscript(sourcePath, provider.Id, model, Math.Round(duration.TotalSeconds, 2),
                                        spent, DateTime.Now, text, segments);
        AudioPaths.WriteAllTextAtomic(stem + ".json", JsonSerializer.Serialize(saved, AudioSettings.Json));
        return new TranscriptionResult(sourcePath, provider.Id, model, Math.Round(duration.TotalSeconds, 2),
                                       estimate, spent, text, segments, stem + ".txt", srt, stem + ".json", null, problems);

        // Refusals and early failures report zero spend and no artifacts. The estimate and seconds
        // are filled in only once decoding has run.
        TranscriptionResult Result(string? refused, IReadOnlyList<string>? problems = null,
                                   double seconds = 0, decimal estimate = 0)
            => new(sourcePath, provider.Id, model, seconds, estimate, 0m, string.Empty, [], null, null,
                   null, refused, problems ?? []);
    }

    /// <summary>Artifact names for transcripts: nothing from the source filename
    /// escapes the transcripts folder.</summary>
    private static string SafeStem(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path);
        // Any run of characters outside letters, digits, underscore, dot and hyphen collapses to
        // one hyphen. Example: "My Talk (v2)" becomes "My-Talk-v2". An all-symbol name falls back
        // to "audio", and a long one is cut to 60 characters.
        var safe = System.Text.RegularExpressions.Regex.Replace(stem, @"[^A-Za-z0-9_.\-]+", "-").Trim('-');
        return safe.Length == 0 ? "audio" : safe[..Math.Min(safe.Length, 60)];
    }

    /// <summary>Chunk boundaries for a long file, never inside a word: back
    /// from each cut point to the quietest 200 ms (by energy) within the trailing
    /// 30 s of the chunk. Gapless; chunks after the first start at their quiet point,
    /// so provider timestamps stay global by adding the chunk's start offset.</summary>
    public static IReadOnlyList<(int Start, int Length)> SplitAtQuietPoints(float[] samples, int rate, TimeSpan maxChunk)
    {
        // Chunk geometry, worked: at a 16000 Hz rate and a 10-minute maxChunk, chunkSamples is
        // 9,600,000, window is 3,200 samples (200 ms), and lookback is min(480,000, 4,800,000) =
        // 480,000 (30 s). A short maxChunk caps lookback at half a chunk, so each cut still moves
        // start forward.
        int chunkSamples = (int)(maxChunk.TotalSeconds * rate);
        var chunks = new List<(int, int)>();
        int start = 0;
        int window = rate / 5;
        int lookback = Math.Min(30 * rate, chunkSamples / 2);
        while (samples.Length - start > chunkSamples)
        {
            int end = start + chunkSamples;
            double best = double.MaxValue;
            int cut = end;
            // Windows step by half a window (100 ms), so they overlap. The scan stops once a
            // window would run past the nominal end, so a cut never lands beyond start +
            // chunkSamples.
            for (int pos = end - lookback; pos + window <= end; pos += window / 2)
            {
                double energy = 0;
                for (int i = pos; i < pos + window; i++)
                {
                    energy += samples[i] * samples[i];
                }
                // Strict less-than keeps the earliest window among equally quiet ones. If nothing
                // is quieter than double.MaxValue, cut stays at the hard end.
                if (energy < best)
                {
                    best = energy;
                    cut = pos + window / 2; // centre of the quietest window
                }
            }
            // Each chunk ends exactly where the next begins, so no sample is dropped or sent
            // twice.
            chunks.Add((start, cut - start));
            start = cut;
        }
        // The remainder becomes the final chunk. An empty sample array yields no chunks at all,
        // and a file no longer than maxChunk yields exactly one.
        if (samples.Length > start)
        {
            chunks.Add((start, samples.Length - start));
        }
        return chunks;
    }

    /// <summary>One segment's plan: the resolved line, the provider and model
    /// that would voice it, where its clip lives, and what blocks it.</summary>
    private sealed record Planned(
        ResolvedSegment Resolved,
        ITtsProvider? Provider,
        string? Model,
        string? CachePath,
        string? FilePath,
        List<string> Errors)
    {
        public ScriptSegment Segment => Resolved.Segment;

        /// <summary>
        /// Any error, including a resolver error on a non-speech segment, blocks the segment.
        /// </summary>
        public bool Blocked => Errors.Count > 0;

        /// <summary>
        /// The cache state is checked on disk at each access, so it reflects files written after
        /// planning.
        /// </summary>
        public bool IsCached => CachePath is not null && File.Exists(CachePath);
    }

    /// <summary>A transcript saved next to its text files: everything a transcript
    /// page needs to show the result and turn it into a script without re-reading
    /// the audio (use case 29.11).</summary>
    private sealed record SavedTranscript(
        string Source,
        string Provider,
        string Model,
        double Seconds,
        decimal CostUsd,
        DateTime CreatedLocal,
        string Text,
        List<SttSegment> Segments);

    /// <summary>Saved transcripts, newest first, previews only — for a page's
    /// history list (use case 29.11). JSON files in the transcripts folder that
    /// can't be read as a transcript are skipped, not guessed at (P14).</summary>
    public IReadOnlyList<TranscriptSummary> ListTranscripts(int limit = 50)
    {
        if (!Directory.Exists(Paths.Transcripts))
        {
            return [];
        }
        var list = new List<TranscriptSummary>();
        // Only the newest `limit` files are read; older ones are never opened.
        foreach (var file in Directory.GetFiles(Paths.Transcripts, "*.json")
                     .OrderByDescending(File.GetLastWriteTimeUtc).Take(limit))
        {
            try
            {
                var saved = JsonSerializer.Deserialize<SavedTranscript>(File.ReadAllText(file), AudioSettings.Json);
                if (saved?.Text is null)
                {
                    continue;
                }
                var preview = saved.Text.Length <= 100 ? saved.Text : saved.Text[..100] + "...";
                list.Add(new TranscriptSummary(file, saved.Source, saved.Provider, saved.Model,
                    saved.Seconds, saved.CreatedLocal, preview.ReplaceLineEndings(" ")));
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // Not one of ours (or vanished between the listing and the read).
            }
        }
        return list;
    }

    /// <summary>A saved transcript's text and segments, for the turn-into-script
    /// conversion (use case 29.11). Throws when the file isn't a transcript this
    /// engine wrote — the caller names the file (P14, no guessing).</summary>
    public (string Text, IReadOnlyList<SttSegment> Segments) LoadTranscript(string jsonPath)
    {
        var saved = JsonSerializer.Deserialize<SavedTranscript>(File.ReadAllText(jsonPath), AudioSettings.Json);
        if (saved?.Text is null)
        {
            throw new InvalidOperationException("Not a transcript: " + jsonPath);
        }
        return (saved.Text, saved.Segments);
    }

    /// <summary>Turns a transcript into a script skeleton: paragraph blocks
    /// separated by <c>=====</c> lines, each block grouping consecutive stretches
    /// of about <paramref name="targetChars"/> characters; the writer adds the
    /// speaker lines and delivery notes by hand. Empty text in, empty text out.</summary>
    public static string TranscriptToScript(
        string text, IReadOnlyList<SttSegment> segments, int targetChars = 500)
    {
        var blocks = new List<string>();
        var current = new System.Text.StringBuilder();
        void Flush()
        {
            if (current.Length > 0)
            {
                blocks.Add(current.ToString().Trim());
            }
            current.Clear();
        }
        if (segments.Count > 0)
        {
            for (int i = 0; i < segments.Count; i++)
            {
                var s = segments[i];
                if (current.Length > 0)
                {
                    current.Append(' ');
                }
                current.Append(s.Text.Trim());
                // The gap is in seconds to the next segment's start. The last segment has gap 0
                // and relies on the final Flush.
                var gap = i + 1 < segments.Count ? segments[i + 1].Start - s.End : 0;
                var sentenceEnd = System.Text.RegularExpressions.Regex.IsMatch(s.Text.TrimEnd(), @"[.!?…]$");
                // A block closes at twice the target regardless of sentence boundaries. At half
                // the target it closes on a sentence end or a pause over 1.5 s. A pause over 3 s
                // closes it at any length.
                if (current.Length >= targetChars * 2 || (current.Length >= targetChars / 2 && (sentenceEnd || gap > 1.5)) || gap > 3)
                {
                    Flush();
                }
            }
        }
        else
        {
            // No timestamps: split on sentence ends instead.
            foreach (var part in System.Text.RegularExpressions.Regex.Split(
                         text.ReplaceLineEndings(" "), @"(?<=[.!?…])\s+"))
            {
                if (current.Length > 0)
                {
                    current.Append(' ');
                }
                current.Append(part.Trim());
                if (current.Length >= targetChars)
                {
                    Flush();
                }
            }
        }
        Flush();
        // Blocks that trimmed to empty are dropped, so empty input gives an empty string.
        return string.Join("\n=====\n", blocks.Where(b => b.Length > 0));
    }
}
