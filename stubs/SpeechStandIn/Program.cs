// SpeechStandIn: a stand-in for OpenAI's audio endpoints (speech, transcriptions), Azure Speech's REST
// text-to-speech, voices list and short-audio speech-to-text, and the LAN whisper server (under /local).
// For local runs and tests only. It speaks through espeak-ng, listens through pocketsphinx and converts with ffmpeg.
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5599");
builder.Logging.ClearProviders();
builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var inv = CultureInfo.InvariantCulture;
var azureJson = new JsonSerializerOptions { PropertyNamingPolicy = null };
var openAiVoices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
    ["alloy"] = "en-us+f1", ["ash"] = "en-us+m2", ["ballad"] = "en-us+m4", ["coral"] = "en-us+f2",
    ["echo"] = "en-us+m3", ["fable"] = "en-us+m5", ["nova"] = "en-us+f3", ["onyx"] = "en-us+m6",
    ["sage"] = "en-us+f4", ["shimmer"] = "en-us+f5", ["verse"] = "en-us+m7", ["marin"] = "en-us+linda",
    ["cedar"] = "en-us+m8",
};

// Azure voices: two per espeak-ng language voice (male m3, female f3); styles are espeak-ng variants.
var variants = (await Run("espeak-ng", "--voices=variant")).Split('\n')
    .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    .Where(t => t.Length > 4 && t[4].StartsWith("!v/")).Select(t => t[4][3..]).ToHashSet();
string[] styles = [.. new[] { "whisper", "whisperf", "croak", "grandpa", "grandma", "klatt", "robosoft", "announcer" }.Where(variants.Contains)];
var azureVoices = new List<AzureVoice>();
var voiceByName = new Dictionary<string, AzureVoice>(StringComparer.OrdinalIgnoreCase);
foreach (var t in (await Run("espeak-ng", "--voices")).Split('\n').Skip(1)
    .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(t => t.Length > 4))
{
    var locale = Locale(t[1]);
    var baseName = new string([.. t[3].Where(char.IsLetterOrDigit)]);
    foreach (var (gender, variant) in new[] { ("Male", "m3"), ("Female", "f3") })
    {
        var x = $"{baseName}{gender}Neural";
        var v = new AzureVoice($"Microsoft Server Speech Text to Speech Voice ({locale}, {x})", x[..^6], x[..^6],
            $"{locale}-{x}", gender, locale, styles, "24000", "Neural", t[4], variant);
        if (!voiceByName.TryAdd(v.ShortName, v)) continue;
        voiceByName.TryAdd(v.Name, v);
        azureVoices.Add(v);
    }
}

app.Use(async (ctx, next) =>
{
    try { await next(ctx); }
    catch (Exception e) when (!ctx.Response.HasStarted)
    {
        app.Logger.LogError("{Path}: {Message}", ctx.Request.Path, e.Message);
        var result = IsOpenAi(ctx.Request.Path) ? OpenAiError(500, e.Message) : Results.Text(e.Message, statusCode: 500);
        await result.ExecuteAsync(ctx);
    }
});

app.MapPost("/v1/audio/speech", async (HttpRequest req) =>
{
    if (!HasBearer(req)) return OpenAiError(401, "Missing or invalid bearer token.");
    JsonElement body;
    try { body = (await JsonDocument.ParseAsync(req.Body)).RootElement; }
    catch (JsonException) { return OpenAiError(400, "The request body must be JSON."); }
    if (body.ValueKind != JsonValueKind.Object) return OpenAiError(400, "The request body must be a JSON object.");
    string? Prop(string n) => body.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    // The model and instructions fields are never read here, so any model passes and a style
    // changes nothing; OpenAI checks the model and follows the instructions.
    var input = Prop("input");
    var voiceName = Prop("voice") ?? "";
    var format = Prop("response_format") ?? "mp3";
    if (string.IsNullOrWhiteSpace(input)) return OpenAiError(400, "'input' is required.");
    if (!openAiVoices.TryGetValue(voiceName, out var espeakVoice)) return OpenAiError(400, $"Unknown voice '{voiceName}'.");
    // Only pcm, wav and mp3 are served; OpenAI's speech endpoint also gives opus, aac and flac.
    if (format is not ("pcm" or "wav" or "mp3")) return OpenAiError(400, $"Unsupported response_format '{format}'.");
    var speed = 1.0;
    if (body.TryGetProperty("speed", out var sp) && sp.ValueKind != JsonValueKind.Null
        && (sp.ValueKind != JsonValueKind.Number || (speed = sp.GetDouble()) is < 0.25 or > 4))
        return OpenAiError(400, "'speed' must be a number between 0.25 and 4.");
    return Results.Bytes(await Speak(input, espeakVoice, speed, format), ContentType(format));
});

app.MapPost("/v1/audio/transcriptions", (HttpRequest req) => Transcribe(req, true));
app.MapPost("/local/v1/audio/transcriptions", (HttpRequest req) => Transcribe(req, false));

app.MapGet("/cognitiveservices/voices/list", (HttpRequest req) =>
    HasKey(req) ? Results.Json(azureVoices, azureJson) : Results.Text("Missing subscription key.", statusCode: 401));

app.MapPost("/cognitiveservices/v1", async (HttpRequest req) =>
{
    if (!HasKey(req)) return Results.Text("Missing subscription key.", statusCode: 401);
    var format = req.Headers["X-Microsoft-OutputFormat"].ToString() switch
    {
        "raw-24khz-16bit-mono-pcm" => "pcm",
        "riff-24khz-16bit-mono-pcm" => "wav",
        "audio-24khz-96kbitrate-mono-mp3" => "mp3",
        _ => null,
    };
    if (format is null) return Results.Text("Unsupported X-Microsoft-OutputFormat.", statusCode: 400);
    XElement? voiceElement;
    try
    {
        var ssml = XDocument.Parse(await new StreamReader(req.Body).ReadToEndAsync());
        voiceElement = ssml.Descendants().FirstOrDefault(e => e.Name.LocalName == "voice");
    }
    catch (XmlException e) { return Results.Text("Invalid SSML: " + e.Message, statusCode: 400); }
    if (voiceElement is null || !voiceByName.TryGetValue((string?)voiceElement.Attribute("name") ?? "", out var voice))
        return Results.Text("Missing or unknown voice name.", statusCode: 400);
    XAttribute? Attr(string element, string name) =>
        voiceElement.Descendants().FirstOrDefault(e => e.Name.LocalName == element)?.Attribute(name);
    var style = ((string?)Attr("express-as", "style"))?.ToLowerInvariant();
    var variant = style is not null && voice.StyleList.Contains(style) ? style : voice.Variant;
    var text = voiceElement.Value.Trim();
    if (text.Length == 0) return Results.Text("The SSML has no text to speak.", statusCode: 400);
    var audio = await Speak(text, $"{voice.Espeak}+{variant}", ParseRate((string?)Attr("prosody", "rate")), format);
    return Results.Bytes(audio, ContentType(format));
});

app.MapPost("/speech/recognition/conversation/cognitiveservices/v1", async (HttpRequest req) =>
{
    if (!HasKey(req)) return Results.Text("Missing subscription key.", statusCode: 401);
    // The language is only checked for presence and never passed to recognition, unlike Azure,
    // which recognizes in that language.
    if (string.IsNullOrWhiteSpace(req.Query["language"])) return Results.Text("Missing 'language' query parameter.", statusCode: 400);
    var (duration, utterances) = await Hear(req.Body, 60);
    if (duration > 60) return Results.Text("Audio longer than 60 seconds is not supported.", statusCode: 400);
    var words = utterances.SelectMany(u => u.Words).ToList();
    if (words.Count == 0) return Results.Json(new { RecognitionStatus = "NoMatch", Offset = 0L, Duration = 0L }, azureJson);
    var lexical = string.Join(' ', words.Select(w => w.Text)).ToLowerInvariant();
    var display = char.ToUpperInvariant(lexical[0]) + lexical[1..] + ".";
    var offset = Ticks(words[0].Start);
    return Results.Json(new
    {
        RecognitionStatus = "Success",
        Offset = offset,
        Duration = Ticks(words[^1].End) - offset,
        DisplayText = display,
        NBest = new[]
        {
            new
            {
                // Confidence is fixed at 0.9 and ITN and MaskedITN repeat the lexical text; Azure
                // computes confidence and applies normalization.
                Confidence = 0.9, Lexical = lexical, ITN = lexical, MaskedITN = lexical, Display = display,
                Words = words.Select(w => new { Word = w.Text.ToLowerInvariant(), Offset = Ticks(w.Start), Duration = Ticks(w.End) - Ticks(w.Start) }),
            },
        },
    }, azureJson);
});

app.Run();

async Task<IResult> Transcribe(HttpRequest req, bool needsAuth)
{
    if (needsAuth && !HasBearer(req)) return OpenAiError(401, "Missing or invalid bearer token.");
    if (!req.HasFormContentType) return OpenAiError(400, "Expected multipart/form-data.");
    var form = await req.ReadFormAsync();
    var file = form.Files.GetFile("file");
    if (file is null) return OpenAiError(400, "'file' is required.");
    // The model only has to be non-blank; the language and prompt fields are ignored.
    if (string.IsNullOrWhiteSpace(form["model"])) return OpenAiError(400, "'model' is required.");
    var format = form["response_format"].ToString() is { Length: > 0 } f ? f : "json";
    // OpenAI's transcription endpoint also accepts srt and vtt, which are refused here.
    if (format is not ("json" or "verbose_json" or "text")) return OpenAiError(400, $"Unsupported response_format '{format}'.");
    await using var stream = file.OpenReadStream();
    var (duration, utterances) = await Hear(stream);
    var text = string.Join(' ', utterances.Select(u => u.Text));
    // verbose_json always reports the language "en" instead of a detected one.
    return format switch
    {
        "text" => Results.Text(text),
        "json" => Results.Json(new { text }),
        _ => Results.Json(new
        {
            task = "transcribe",
            language = "en",
            duration = Math.Round(duration, 2),
            text,
            segments = utterances.Select((u, i) => new { id = i, start = Math.Round(u.Start, 2), end = Math.Round(u.End, 2), text = u.Text }),
        }),
    };
}

// Synthesises text with espeak-ng and converts it with ffmpeg to 24 kHz mono pcm, wav or mp3.
async Task<byte[]> Speak(string text, string espeakVoice, double rate, string format)
{
    var dir = Directory.CreateTempSubdirectory("speech-standin-").FullName;
    try
    {
        string textFile = Path.Combine(dir, "input.txt"), said = Path.Combine(dir, "said.wav"), output = Path.Combine(dir, "out." + format);
        await File.WriteAllTextAsync(textFile, text);
        var wpm = Math.Clamp((int)Math.Round(175 * rate), 80, 450).ToString(inv);
        await Run("espeak-ng", "-v", espeakVoice, "-s", wpm, "-f", textFile, "-w", said);
        string[] codec = format switch
        {
            "pcm" => ["-f", "s16le", "-c:a", "pcm_s16le"],
            "wav" => ["-c:a", "pcm_s16le"],
            _ => ["-c:a", "libmp3lame", "-b:a", "96k"],
        };
        await Run("ffmpeg", [.. FfmpegArgs(said, 24000), .. codec, output]);
        return await File.ReadAllBytesAsync(output);
    }
    finally { Directory.Delete(dir, true); }
}

// Converts audio to 16 kHz mono WAV and runs pocketsphinx on it unless it is longer than the limit (seconds).
async Task<(double Duration, List<Utterance> Utterances)> Hear(Stream audio, double limit = double.MaxValue)
{
    var dir = Directory.CreateTempSubdirectory("speech-standin-").FullName;
    try
    {
        string input = Path.Combine(dir, "input.bin"), wav = Path.Combine(dir, "heard.wav");
        await using (var file = File.Create(input)) await audio.CopyToAsync(file);
        await Run("ffmpeg", [.. FfmpegArgs(input, 16000), "-c:a", "pcm_s16le", wav]);
        var duration = (new FileInfo(wav).Length - 44) / 32000.0;
        if (duration > limit) return (duration, []);
        var output = await Run("pocketsphinx_continuous", "-infile", wav, "-time", "yes", "-logfn", "/dev/null");
        return (duration, ParseSphinx(output));
    }
    finally { Directory.Delete(dir, true); }
}

// Reads pocketsphinx_continuous -time yes output: per utterance a hypothesis line, then "word start end confidence" lines.
List<Utterance> ParseSphinx(string output)
{
    var utterances = new List<Utterance>();
    var words = new List<Word>();
    double? start = null;
    double end = 0;
    void Flush()
    {
        if (words.Count > 0) utterances.Add(new Utterance(start ?? words[0].Start, end, [.. words]));
        words.Clear();
        start = null;
    }
    foreach (var line in output.Split('\n'))
    {
        var t = line.Trim().Split(' ');
        if (t.Length != 4 || !double.TryParse(t[1], NumberStyles.Float, inv, out var b)
            || !double.TryParse(t[2], NumberStyles.Float, inv, out var e)) continue;
        start ??= b;
        end = e;
        var word = t[0].Split('(')[0];
        if (word.Length > 0 && word[0] is not ('<' or '[' or '+')) words.Add(new Word(word, b, e));
        if (t[0] == "</s>") Flush();
    }
    Flush();
    return utterances;
}

double ParseRate(string? rate) => rate?.Trim() switch
{
    null or "" or "default" or "medium" => 1,
    "x-slow" => 0.5,
    "slow" => 0.75,
    "fast" => 1.5,
    "x-fast" => 2,
    var s when s.EndsWith('%') && double.TryParse(s[..^1], NumberStyles.Float, inv, out var p) => 1 + p / 100,
    var s when double.TryParse(s, NumberStyles.Float, inv, out var m) => m,
    _ => 1,
};

static string[] FfmpegArgs(string input, int sampleRate) =>
    ["-nostdin", "-loglevel", "error", "-y", "-i", input, "-vn", "-ac", "1", "-ar", sampleRate.ToString(CultureInfo.InvariantCulture),
     "-map_metadata", "-1", "-fflags", "+bitexact"];

static async Task<string> Run(string fileName, params string[] arguments)
{
    var psi = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true };
    foreach (var a in arguments) psi.ArgumentList.Add(a);
    using var process = Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {fileName}.");
    var stdout = process.StandardOutput.ReadToEndAsync();
    var stderr = process.StandardError.ReadToEndAsync();
    await process.WaitForExitAsync();
    if (process.ExitCode != 0) throw new InvalidOperationException($"{fileName} failed ({process.ExitCode}): {(await stderr).Trim()}");
    return await stdout;
}

static string Locale(string lang)
{
    var parts = lang.Split('-');
    if (parts.Length > 1 && parts[1].Length == 2 && parts[1].All(char.IsAsciiLetter)) parts[1] = parts[1].ToUpperInvariant();
    return string.Join('-', parts);
}

static bool IsOpenAi(PathString path) => path.StartsWithSegments("/v1") || path.StartsWithSegments("/local");
static bool HasKey(HttpRequest req) => !string.IsNullOrWhiteSpace(req.Headers["Ocp-Apim-Subscription-Key"]);
// Any non-blank bearer token is accepted; OpenAI checks the key itself.
static bool HasBearer(HttpRequest req) =>
    req.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && a[7..].Trim().Length > 0;
static long Ticks(double seconds) => (long)Math.Round(seconds * 10_000_000);
static string ContentType(string format) => format switch { "pcm" => "audio/pcm", "wav" => "audio/wav", _ => "audio/mpeg" };
static IResult OpenAiError(int status, string message) =>
    Results.Json(new { error = new { message, type = status >= 500 ? "server_error" : "invalid_request_error" } }, statusCode: status);

/// <summary>A recognised word with its start and end in seconds.</summary>
record Word(string Text, double Start, double End);

/// <summary>One pocketsphinx utterance: its span in seconds and its real (non-filler) words.</summary>
record Utterance(double Start, double End, List<Word> Words)
{
    /// <summary>The utterance's words joined with spaces.</summary>
    public string Text => string.Join(' ', Words.Select(w => w.Text));
}

/// <summary>An Azure voices-list entry plus the espeak-ng voice file and default variant behind it.</summary>
record AzureVoice(string Name, string DisplayName, string LocalName, string ShortName, string Gender, string Locale,
    string[] StyleList, string SampleRateHertz, string VoiceType,
    [property: JsonIgnore] string Espeak, [property: JsonIgnore] string Variant);
