/*
 * Tests the karaoke player: playback started by double-clicking the collection list, the per-line
 * split into a sung past part and an unsung future part by two masks, font and glow settings,
 * missing-lyrics messages, the play log and its upload, and the LRC parser and writer. Settings
 * are static ApplicationData fields, so Dispose resets several of them before the base cleanup.
 * Width asserts assume 30 px per letter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StandIn;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using PS = SQL.PlaylistStatic;

public class KaraokeTests : TestBase
{
    private const string Song = "[00:00.50]<00:00.50>la<00:01.00>li<00:01.50>lo<00:02.00>\n[00:02.00]<00:02.00>next<00:03.00>\n";
    private static TMPHardSplitLine Line1 => Scene.KaraokeLines[0];
    private static TMPHardSplitLine Line2 => Scene.KaraokeLines[1];
    private static readonly Color Past = new Color(1f, 0f, 0f);
    private string PlayLog => Path.Combine(DataDir, "playlog.txt");

    public override void Dispose()
    {
        ApplicationData.upperCase = ApplicationData.toggleGlow = false;
        ApplicationData.StatisticsUrl = "";
        ApplicationData.fontSize = 60f;
        ApplicationData.fontAsset = null;
        base.Dispose();
    }

    private static void LoadScene()
    {
        Scene.Load();
        Host.Frame();
    }

    /// <summary>
    /// Rows carry a tuple in userData whose first item is the track path.
    /// </summary>
    private static VisualElement Row(string path) => Scene.Document.rootVisualElement.Q<ListView>("collection-list").Children()
        .First(r => ((ValueTuple<string, string, int, string>)r.userData).Item1 == path);

    private static void DoubleClick(VisualElement row)
    {
        var at = row.worldBound.center;
        for (int i = 0; i < 2; i++) { Host.PointerDown(at); Host.PointerUp(at); }
    }

    [Fact]
    public void DoubleClickedTrack_SingsLineBySyllable_ShowsTheNextLine_ThenClears()
    {
        string lrc = NewFile("a.lrc", Song);
        string mp3 = NewMp3("b.mp3", LrcLyrics.Header + "\n" + Song);
        // The list fills after loading, not at once, hence the wait for two items.
        Await(PS.CreateTable("Tracks", new List<(string, string, string)> { ("A", lrc, null), ("B", mp3, null) }));
        LoadScene();
        Until(() => Scene.Document.rootVisualElement.Q<ListView>("collection-list").itemsSource?.Count == 2, "the collection loads");

        DoubleClick(Row(lrc));
        Assert.True(Row(lrc).ClassListContains("playing"));
        var widths = new List<float>();
        // Widths are sampled each frame until Line1 switches to "next"; the last sample, taken
        // after the switch, is dropped. The rest must start at 0, never shrink, pass inside "la"
        // (under 60 px) and end near 180.
        Until(() => { widths.Add(Line1.pastMaskRect.rect.width); return Line1.futureText.text == "next"; }, "the second line starts");
        widths.RemoveAt(widths.Count - 1);
        Assert.Equal(0f, widths[0]);
        Assert.InRange(widths[^1], 170f, 180f); // "lalilo", 30 px a letter, at the last frame of the line
        Assert.True(widths.Zip(widths.Skip(1)).All(p => p.Second >= p.First));
        Assert.Contains(widths, w => w > 10 && w < 50); // inside the first syllable
        Assert.Equal("", Line2.futureText.text);
        Until(() => Line1.futureText.text == "" && Line1.pastText.text == "", "the lines clear at the end");
        Assert.False(Row(lrc).ClassListContains("playing"));

        // With upper case on, the MP3's lines appear capitalised a frame after starting, the
        // coming line waiting in Line2. Each started track adds one play-log line.
        ApplicationData.upperCase = true;
        DoubleClick(Row(mp3));
        Host.Frame();
        Assert.True(Row(mp3).ClassListContains("playing"));
        Assert.Equal("LALILO", Line1.futureText.text);
        Assert.Equal("NEXT", Line2.futureText.text);
        Assert.Equal(2, File.ReadAllLines(PlayLog).Length);
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void GlowSetting_ReachesTheLineTextsThroughViewPrefController()
    {
        ApplicationData.toggleGlow = true;
        LoadScene();
        var texts = Scene.KaraokeLines.SelectMany(l => new[] { l.pastText, l.futureText }).ToList();
        // Re-enabling only Line2 after clearing the setting must switch GLOW_ON off on every
        // line's texts.
        Assert.All(texts, t => Assert.True(t.fontMaterial.IsKeywordEnabled("GLOW_ON")));

        ApplicationData.toggleGlow = false;
        Line2.gameObject.SetActive(false);
        Line2.gameObject.SetActive(true);
        Assert.All(texts, t => Assert.False(t.fontMaterial.IsKeywordEnabled("GLOW_ON")));
    }

    [Theory]
    [InlineData("song.kfn", "x")]
    [InlineData("missing.lrc", null)]
    [InlineData("plain.mp3", "just words")]
    [InlineData("broken.mp3", "not an mp3")]
    public void TrackWithoutReadableLyrics_SaysSoOnTheStatusLine(string name, string content)
    {
        // A KFN without lyrics, a never-written path, an MP3 with untimed lyrics and a text file
        // named .mp3: each gives the status message in the current language, shows nothing and
        // writes no play log.
        string path = name == "plain.mp3" ? NewMp3(name, content) : content == null ? Path.Combine(DataDir, name) : NewFile(name, content);
        LoadScene();
        Scene.Karaoke.StartKFN(path, null);
        Assert.Equal("No karaoke lyrics in " + name, Scene.StatusText.text);
        ApplicationData.ENGLISH = false;
        Scene.Karaoke.StartKFN(path, null);
        Assert.Equal("Нет караоке-текста в " + name, Scene.StatusText.text);
        Host.Frame();
        Assert.Equal("", Line1.futureText.text);
        Assert.False(File.Exists(PlayLog));
    }

    [Theory]
    [InlineData(-1, 0f, 0f, 180f)]
    [InlineData(1, 0.5f, 90f, 90f)]
    [InlineData(3, 0f, 180f, 0f)]
    public void Render_SplitsTheLineAtTheSyllable(int index, float progress, float past, float future)
    {
        LoadScene();
        // Three two-letter syllables make 180 px. Index -1 sings nothing; index 1 at 0.5 covers
        // "ab" plus half of "cd", 60 + 30 = 90 px; index 3 is past the end, all 180. A text with a
        // zero-width mask is disabled.
        var line = new KARAOKECONTROLLER.KaraokeLine();
        foreach (var s in new[] { "ab", "cd", "ef" }) line.Syllables.Add(new KARAOKECONTROLLER.KaraokeSyllable { Text = s });
        Line1.Render(line, index, progress, Past, Color.white);

        Assert.Equal("abcdef", Line1.pastText.text);
        Assert.Equal("abcdef", Line1.futureText.text);
        Assert.Equal(past, Line1.pastMaskRect.rect.width);
        Assert.Equal(future, Line1.futureMaskRect.rect.width);
        Assert.Equal(past > 0, Line1.pastText.enabled);
        Assert.Equal(future > 0, Line1.futureText.enabled);
        Assert.Equal(Past, Line1.pastText.color);
    }

    [Fact]
    public void RenderFutureOnly_ShowsTheWholeLine_AndFontSettingsApply()
    {
        LoadScene();
        Line1.RenderFutureOnly("whole line", Color.white);
        Assert.Equal("whole line", Line1.futureText.text);
        Assert.Equal(300f, Line1.futureMaskRect.rect.width);
        Assert.Equal(0f, Line1.pastMaskRect.rect.width);
        Assert.False(Line1.pastText.enabled);

        // An empty or missing path gives null; "Font.ttf" yields "Font SDF", which
        // ApplyFontSettings puts on both texts with the new size.
        Assert.Null(FontLoader.LoadTTF(""));
        Assert.Null(FontLoader.LoadTTF(Path.Combine(DataDir, "missing.ttf")));
        ApplicationData.fontAsset = FontLoader.LoadTTF(NewFile("Font.ttf", "font data"));
        ApplicationData.fontSize = 40f;
        Line1.ApplyFontSettings();
        Assert.Equal("Font SDF", Line1.futureText.font.name);
        Assert.Same(ApplicationData.fontAsset, Line1.pastText.font);
        Assert.Equal(40f, Line1.pastText.fontSize);
    }

    [Fact]
    public void StartUp_WelcomesOncePerVersion_AndPostsThePlayLogToTheStatisticsAddress()
    {
        LoadScene();
        Assert.Contains(Host.Logs, l => l.Contains("Selected mode: "));
        Assert.Contains(Host.Logs, l => l.Contains("[Welcome to "));
        string lrc = NewFile("a b.lrc", Song);
        Scene.Karaoke.StartKFN(lrc, null);

        // Reset and reload act as a second launch: no second welcome, and with no statistics
        // address the log keeps its tab-separated path line.
        Host.Reset();
        LoadScene();
        Assert.DoesNotContain(Host.Logs, l => l.Contains("[Welcome to "));
        Assert.EndsWith("\t" + lrc + "\n", File.ReadAllText(PlayLog)); // no address: kept

        // The address is a setting in PlayerPrefs.json; the collection server stand-in takes the post
        using var server = CollectionServer.Start(FreePort(), NewFolder("server"), "u", "p");
        // The address goes into the saved preferences for the next launch to read; the log is then
        // posted and emptied, and the server's console line confirms it. The synchronized writer
        // guards against writes from other threads.
        var prefs = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(DataDir, "PlayerPrefs.json")));
        prefs["StatisticsUrl"] = server.StatisticsUrl;
        File.WriteAllText(Path.Combine(DataDir, "PlayerPrefs.json"), System.Text.Json.JsonSerializer.Serialize(prefs));
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            Host.Reset();
            LoadScene();
            Assert.Equal(server.StatisticsUrl, ApplicationData.StatisticsUrl);
            Until(() => File.ReadAllText(PlayLog) == "", "the log is posted and emptied");
            Until(() => output.ToString().Contains("Statistics: "), "the server reports the post");
        }
        finally { Console.SetOut(console); }
    }

    [Fact]
    public void Lrc_ParsesLineAndSyllableTimes_AndWritesThemBack()
    {
        // CRLF, a tag line, an untagged line and a one-digit fraction. The untagged line becomes
        // one syllable from 400 to the next start, 650, as ".5" reads 50 cs; the last line, with
        // only a start tag, is expected to end at 750.
        var lines = LrcLyrics.Parse("[ar:Someone]\n[00:01.00]<00:01.00>Hel<00:01.50>lo <00:02.00>world<00:03.00>\r\n[00:04.00]plain line\n[00:06.5]<00:06.500>end");

        Assert.Equal(new[] { "Hello world", "plain line", "end" }, lines.Select(l => l.Text));
        Assert.Equal(new[] { (100, 150), (150, 200), (200, 300) }, lines[0].Syllables.Select(s => (s.StartCs, s.EndCs)));
        Assert.Equal((400, 650), (lines[1].Syllables.Single().StartCs, lines[1].EndCs));
        Assert.Equal((650, 750), (lines[2].StartCs, lines[2].EndCs));

        // Writing gives two-digit fractions, tags around the untagged line and LF endings, and
        // starts at the first timed line; through an MP3 tag it gains the header and rereads
        // unchanged.
        string written = LrcLyrics.Write(lines);
        Assert.StartsWith("[00:01.00]<00:01.00>Hel<00:01.50>lo <00:02.00>world<00:03.00>\n[00:04.00]<00:04.00>plain line<00:06.50>\n", written);
        string mp3 = NewMp3("s.mp3");
        LrcLyrics.WriteFile(mp3, lines);
        Assert.True(LrcLyrics.HasHeader(TagLib.File.Create(mp3).Tag.Lyrics));
        Assert.Equal(written, LrcLyrics.Write(LrcLyrics.ReadFile(mp3)));
    }
}
