/*
 * Turns script text into numbered segments. Parse splits the lines at separator lines and hands
 * each block to Build. Build strips [[key=value]] directives through ReadDirective, takes an
 * optional @speaker, joins the remaining text and picks the segment's kind. Problems are gathered
 * per segment as errors or notes, not thrown, so one bad block doesn't stop the others from
 * parsing.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace LlmHelper.Core.Audio;

/// <summary>What a segment puts on the timeline: spoken text, a pause, or an audio file.</summary>
public enum SegmentKind
{
    Speech,
    Silence,
    File,
}

/// <summary>One block of a script between <c>=====</c> lines: its number, the line it starts on,
/// its speaker, text and <c>[[key=value]]</c> directives. Errors block it; notes only inform.</summary>
public sealed record ScriptSegment(
    int Index,
    int SourceLine,
    SegmentKind Kind,
    string? Speaker,
    string Text,
    IReadOnlyDictionary<string, string> Directives,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// For segments from Build the directive keys ignore case, so Get("Speed") finds "speed"; an
    /// absent key gives null.
    /// </summary>
    public string? Get(string key) => this.Directives.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// An absent or unparsable value gives null; the invariant culture means "1.5" parses and "1,5"
    /// does not.
    /// </summary>
    public double? GetDouble(string key) =>
        double.TryParse(this.Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
}

/// <summary>
/// Script text to segments. Blocks are separated by lines of five or more <c>=</c>; <c>@Name</c> (alone
/// on its line, or <c>@Name: text</c>) names the speaker; <c>[[key=value]]</c> sets an option. An
/// unknown directive or a bad number is an error on its line, never a guess.
/// </summary>
public static class ScriptParser
{
    /// <summary>
    /// Five or more '=' alone on a line, with only whitespace around them; "====" (four) stays
    /// ordinary text.
    /// </summary>
    private static readonly Regex Separator = new(@"^\s*={5,}\s*$", RegexOptions.Compiled);

    /// <summary>
    /// The lazy match keeps "[[a=1]] [[b=2]]" as two directives; since lines are matched one at a
    /// time, a directive can't span lines.
    /// </summary>
    private static readonly Regex Directive = new(@"\[\[(.*?)\]\]", RegexOptions.Compiled);

    /// <summary>Numbers that can't be negative; speed must be above zero and gain_db may be anything.</summary>
    private static readonly string[] Durations = ["silence", "pause_after", "trim_start", "trim_end"];

    /// <summary>
    /// Any key outside this list is an error in ReadDirective.
    /// </summary>
    private static readonly string[] Known = [.. Durations, "speed", "gain_db", "style", "file"];

    public static IReadOnlyList<ScriptSegment> Parse(string script)
    {
        var segments = new List<ScriptSegment>();
        var block = new List<(int Line, string Text)>();
        // A null script is read as empty, and \r\n or \r endings are made \n so line numbers count
        // the same.
        var lines = (script ?? string.Empty).ReplaceLineEndings("\n").Split('\n');
        // Runs one step past the last line so that i == lines.Length acts as a closing separator
        // and the final block is built.
        for (int i = 0; i <= lines.Length; i++)
        {
            if (i < lines.Length && !Separator.IsMatch(lines[i]))
            {
                // Keeps 1-based line numbers for messages and SourceLine.
                block.Add((i + 1, lines[i]));
                continue;
            }
            // The index is the count kept so far plus one, so blank blocks leave no gaps: blocks
            // A, blank, B get 1 and 2.
            if (Build(block, segments.Count + 1) is { } segment)
            {
                segments.Add(segment);
            }
            // The separator line itself belongs to no block.
            block.Clear();
        }
        return segments;
    }

    /// <summary>One block to a segment; <c>null</c> when it holds nothing but blank lines.</summary>
    private static ScriptSegment? Build(List<(int Line, string Text)> block, int index)
    {
        int? start = null;
        string? speaker = null;
        var text = new List<string>();
        var directives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var errors = new List<string>();
        var notes = new List<string>();
        foreach (var (line, raw) in block)
        {
            var rest = raw.Trim();
            if (rest.Length == 0)
            {
                continue;
            }
            // The start is the first non-blank line, even one that holds only a directive.
            start ??= line;
            // Directives are read and removed first, left to right, so "[[speed=1.2]] @Ann: Hi"
            // still names Ann and says "Hi".
            rest = Directive.Replace(rest, m =>
            {
                ReadDirective(m.Groups[1].Value, line, directives, errors);
                return string.Empty;
            }).Trim();
            if (rest.StartsWith('@'))
            {
                // Splits at the first colon only, so "@Ann: 10:30" gives the speaker Ann and the
                // text "10:30".
                var colon = rest.IndexOf(':');
                var name = (colon < 0 ? rest[1..] : rest[1..colon]).Trim();
                if (name.Length == 0)
                {
                    errors.Add($"Line {line}: '@' needs a speaker name.");
                }
                else if (speaker is not null)
                {
                    errors.Add($"Line {line}: this segment already has speaker '{speaker}'; start a new one with =====.");
                }
                else
                {
                    speaker = name;
                }
                // Text after the colon stays as spoken text, while a bare "@Ann" line adds none.
                rest = colon < 0 ? string.Empty : rest[(colon + 1)..].Trim();
            }
            // Any bracket pair left after removal is unmatched, for example "[[speed=1".
            if (rest.Contains("[[", StringComparison.Ordinal) || rest.Contains("]]", StringComparison.Ordinal))
            {
                errors.Add($"Line {line}: a [[directive]] isn't closed.");
            }
            if (rest.Length > 0)
            {
                text.Add(rest);
            }
        }
        // A block of only blank lines gives no segment.
        if (start is not int first)
        {
            return null;
        }
        var body = string.Join("\n", text);
        // Silence outranks file when both are given; the error below still blocks such a segment.
        var kind = directives.ContainsKey("silence") ? SegmentKind.Silence
            : directives.ContainsKey("file") ? SegmentKind.File
            : SegmentKind.Speech;
        if (directives.ContainsKey("silence") && directives.ContainsKey("file"))
        {
            errors.Add($"Line {first}: a segment is either silence= or file=, not both.");
        }
        var kindName = kind.ToString().ToLowerInvariant();
        if (kind == SegmentKind.Speech)
        {
            if (body.Length == 0)
            {
                errors.Add($"Line {first}: the segment has nothing to say.");
            }
            if (directives.ContainsKey("trim_start") || directives.ContainsKey("trim_end"))
            {
                notes.Add($"Line {first}: trim_start and trim_end apply to file segments; ignored here.");
            }
        }
        else
        {
            // A silence or file segment may only carry directives and a speaker.
            if (body.Length > 0)
            {
                errors.Add($"Line {first}: a {kindName} segment isn't spoken, so its text would be lost; "
                           + "put the text in its own segment.");
            }
            if (speaker is not null || directives.ContainsKey("style") || directives.ContainsKey("speed"))
            {
                notes.Add($"Line {first}: speaker, style and speed apply to speech; ignored for a {kindName} segment.");
            }
        }
        return new ScriptSegment(index, first, kind, speaker, body, directives, errors, notes);
    }

    private static void ReadDirective(string body, int line, Dictionary<string, string> directives, List<string> errors)
    {
        // Splits at the first '=', so "style=calm=slow" gives the value "calm=slow".
        var eq = body.IndexOf('=');
        if (eq < 0)
        {
            errors.Add($"Line {line}: [[{body}]] needs the form [[key=value]].");
            return;
        }
        // The key is lower-cased, while the value keeps its case.
        var key = body[..eq].Trim().ToLowerInvariant();
        var value = body[(eq + 1)..].Trim();
        if (!Known.Contains(key))
        {
            errors.Add($"Line {line}: unknown directive '{key}'. Known: {string.Join(", ", Known)}.");
            return;
        }
        // A repeated key keeps the first value and reports the second.
        if (directives.ContainsKey(key))
        {
            errors.Add($"Line {line}: {key} is given twice in one segment.");
            return;
        }
        if (value.Length == 0)
        {
            errors.Add($"Line {line}: {key} needs a value.");
            return;
        }
        // Style and file are free text; every other key must be a finite number, so "NaN" and
        // "Infinity" fail, while "1e3" passes.
        if (key is not ("style" or "file"))
        {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                || !double.IsFinite(number))
            {
                errors.Add($"Line {line}: {key} must be a number, not '{value}'.");
                return;
            }
            if (Durations.Contains(key) && number < 0)
            {
                errors.Add($"Line {line}: {key} can't be negative.");
                return;
            }
            // A speed of 0 is refused here, while gain_db takes any finite number.
            if (key == "speed" && number <= 0)
            {
                errors.Add($"Line {line}: speed must be above 0 (1 = normal).");
                return;
            }
        }
        // The text is stored as written, not the parsed number; GetDouble parses it again.
        directives[key] = value;
    }
}
