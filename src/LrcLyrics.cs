using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using KaraokeLine = KARAOKECONTROLLER.KaraokeLine;
using KaraokeSyllable = KARAOKECONTROLLER.KaraokeSyllable;

/// <summary>
/// Enhanced LRC: "[mm:ss.xx]" before each line, "&lt;mm:ss.xx&gt;" before each syllable and once more after
/// the last one (and after one followed by a pause) for its end. Times are kept in centiseconds. One parser
/// and one writer serve the karaoke controller and the editor. In an mp3 the lyrics tag holds the same text after the program's header line.
/// </summary>
public static class LrcLyrics
{
    public const string Header = "[re:KaraokeLRC]";

    private static readonly Regex LineTime = new Regex(@"^\[(\d+):(\d{1,2})(?:[.:](\d{1,3}))?\]");
    private static readonly Regex SyllableTime = new Regex(@"<(\d+):(\d{1,2})(?:[.:](\d{1,3}))?>");
    private static readonly Regex TagLine = new Regex(@"^\[[A-Za-z]+:.*\]$");

    public static bool HasHeader(string lyrics) =>
        !string.IsNullOrEmpty(lyrics) && lyrics.TrimStart('\uFEFF', ' ', '\r', '\n').StartsWith(Header, StringComparison.Ordinal);

    private static int ToCs(Match m)
    {
        int minutes = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        int seconds = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        string fraction = m.Groups[3].Value;
        // Сотые доли; три цифры — миллисекунды
        int cs = fraction.Length == 0 ? 0 : fraction.Length == 3 ? int.Parse(fraction) / 10 : int.Parse(fraction.PadRight(2, '0'));
        return minutes * 6000 + seconds * 100 + cs;
    }

    public static string FormatCs(int cs)
    {
        if (cs < 0) cs = 0;
        return $"{cs / 6000:00}:{cs / 100 % 60:00}.{cs % 100:00}";
    }

    /// <summary>
    /// Tag lines such as [ar:...] are skipped. A line without syllable times becomes one syllable.
    /// A syllable ends where the next one starts, the last one at the closing time of its line or,
    /// without one, where the next line starts.
    /// </summary>
    public static List<KaraokeLine> Parse(string text)
    {
        var lines = new List<KaraokeLine>();
        if (string.IsNullOrEmpty(text)) return lines;

        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string rest = raw.Trim();
            Match lineMatch = LineTime.Match(rest);
            if (!lineMatch.Success) continue;

            var line = new KaraokeLine { StartCs = ToCs(lineMatch), EndCs = -1 };
            rest = rest.Substring(lineMatch.Length);

            MatchCollection marks = SyllableTime.Matches(rest);
            if (marks.Count == 0)
            {
                line.Syllables.Add(new KaraokeSyllable { Text = rest, StartCs = line.StartCs, EndCs = -1 });
            }
            else
            {
                // Текст до первой метки относится к началу строки
                if (marks[0].Index > 0)
                    line.Syllables.Add(new KaraokeSyllable { Text = rest.Substring(0, marks[0].Index), StartCs = line.StartCs, EndCs = ToCs(marks[0]) });

                for (int i = 0; i < marks.Count; i++)
                {
                    int textStart = marks[i].Index + marks[i].Length;
                    int textEnd = i + 1 < marks.Count ? marks[i + 1].Index : rest.Length;
                    string syllableText = rest.Substring(textStart, textEnd - textStart);
                    int start = ToCs(marks[i]);
                    if (syllableText.Length == 0)
                    {
                        // Метка без текста закрывает предыдущий слог
                        if (line.Syllables.Count > 0) line.Syllables[line.Syllables.Count - 1].EndCs = start;
                        continue;
                    }
                    line.Syllables.Add(new KaraokeSyllable
                    {
                        Text = syllableText,
                        StartCs = start,
                        EndCs = i + 1 < marks.Count ? ToCs(marks[i + 1]) : -1
                    });
                }
            }

            if (line.Syllables.Count > 0) lines.Add(line);
        }

        lines.Sort((a, b) => a.StartCs.CompareTo(b.StartCs));
        for (int i = 0; i < lines.Count; i++)
        {
            var syllables = lines[i].Syllables;
            var last = syllables[syllables.Count - 1];
            if (last.EndCs < 0)
                last.EndCs = i + 1 < lines.Count ? Math.Max(last.StartCs, lines[i + 1].StartCs) : last.StartCs + 100;
            lines[i].EndCs = last.EndCs;
        }
        return lines;
    }

    public static string Write(List<KaraokeLine> lines)
    {
        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            sb.Append('[').Append(FormatCs(line.StartCs)).Append(']');
            for (int i = 0; i < line.Syllables.Count; i++)
            {
                var syllable = line.Syllables[i];
                sb.Append('<').Append(FormatCs(syllable.StartCs)).Append('>').Append(syllable.Text);
                // Пустая метка закрывает последний слог и слог перед паузой
                if (i + 1 == line.Syllables.Count || syllable.EndCs < line.Syllables[i + 1].StartCs)
                    sb.Append('<').Append(FormatCs(syllable.EndCs)).Append('>');
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Lines of an .lrc file, or of an mp3's lyrics tag carrying the header; null when there are none.</summary>
    public static List<KaraokeLine> ReadFile(string path)
    {
        string text;
        if (path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            var file = TagLib.File.Create(path);
            text = file.Tag?.Lyrics;
            if (!HasHeader(text)) return null;
        }
        else if (path.EndsWith(".lrc", StringComparison.OrdinalIgnoreCase))
        {
            text = File.ReadAllText(path);
        }
        else return null;

        var lines = Parse(text);
        return lines.Count > 0 ? lines : null;
    }

    /// <summary>Writes the lines back: into an mp3's lyrics tag after the header, or as the .lrc file below the tag lines it held.</summary>
    public static void WriteFile(string path, List<KaraokeLine> lines)
    {
        if (path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
        {
            var file = TagLib.File.Create(path);
            file.Tag.Lyrics = Header + "\n" + Write(lines);
            file.Save();
        }
        else
        {
            var tags = new StringBuilder();
            if (File.Exists(path))
                foreach (string raw in File.ReadAllLines(path))
                    if (TagLine.IsMatch(raw.Trim())) tags.Append(raw.Trim()).Append('\n');
            File.WriteAllText(path, tags + Write(lines), new UTF8Encoding(false));
        }
    }
}
