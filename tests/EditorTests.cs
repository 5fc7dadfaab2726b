/*
 * Drives the lyrics timing editor through simulated input: each test writes an LRC file or an MP3
 * carrying the same lyrics, loads the scene, opens the editor from the collection and acts on the
 * timeline's syllable elements. Times are read back from element rectangles and selection from the
 * body colour, and saving is checked by parsing the written file again.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using Vocalize.PackageEditor;
using Xunit;
using Image = UnityEngine.UI.Image;

/// <summary>The lyrics timing editor, opened from the collection and used through its timeline's pointer handlers.</summary>
public class EditorTests : TestBase
{
    // "lo " ends at 2 s, "world" starts at 3 s: a pause between them.
    private const string Lyrics = "[ar:Nobody]\n[00:01.00]<00:01.00>Hel<00:01.50>lo <00:02.00><00:03.00>world<00:04.00>\n[00:05.00]<00:05.00>Second<00:06.00>\n";
    private const float K = VocalizePackageEditor.PixelsPerCs;

    private string Open(string ext = "lrc")
    {
        // The MP3's tag gets LrcLyrics.Header ahead of the lyrics, the form LrcLyrics.WriteFile
        // also produces.
        string path = ext == "mp3" ? NewMp3("song.mp3", LrcLyrics.Header + "\n" + Lyrics) : NewFile("song.lrc", Lyrics);
        Scene.Load();
        Host.Frame();
        Scene.Collection.OpenKaraokeEditor(path);
        return path;
    }

    private static IEnumerable<Transform> Children(Transform t) => Enumerable.Range(0, t.childCount).Select(t.GetChild);

    /// <summary>A syllable's element or one of its parts: "Body", "Left", "Right", "Text".</summary>
    private static GameObject Part(int line, int syllable, string part = null)
    {
        // Elements are named "Syllable line.syllable", counted from zero; First throws if one is
        // missing.
        var element = Children(Scene.EditorTimeline).First(c => c.name == $"Syllable {line}.{syllable}");
        return (part == null ? element : Children(element).First(c => c.name == part)).gameObject;
    }

    private static (float, float) Times(int line, int syllable)
    {
        var rect = (RectTransform)Part(line, syllable).transform;
        // Rectangle edges in pixels divided by K give start and end in centiseconds, e.g. (100,
        // 150) for "Hel".
        return (rect.anchoredPosition.x / K, (rect.anchoredPosition.x + rect.sizeDelta.x) / K);
    }

    private static bool Selected(int line, int syllable) => Part(line, syllable, "Body").GetComponent<Image>().color == Scene.EditorSelectedColor;
    private static Vector2 At(GameObject go) => go.transform.position;

    private static void Click(GameObject go, int times = 1)
    {
        for (int i = 0; i < times; i++) Host.UiClick(go, At(go));
    }

    /// <summary>Drags a body 30 px right of its left end, an edge at its own position.</summary>
    private static void Drag(int line, int syllable, string part, float dx)
    {
        var go = Part(line, syllable, part);
        var from = At(go) + (part == "Body" ? new Vector2(30f, 0f) : Vector2.zero);
        Host.UiDrag(go, from, from + new Vector2(dx, 0f));
    }

    [Theory]
    [InlineData("lrc")]
    [InlineData("mp3")]
    public void Open_ShowsOneElementPerSyllablePlacedByItsTimes(string ext)
    {
        Open(ext);

        Assert.True(Scene.Editor.isActiveAndEnabled && Scene.Editor.canvas.isActiveAndEnabled);
        Assert.Equal(4, Scene.EditorTimeline.childCount);
        Assert.Equal((100f, 150f), Times(0, 0));
        Assert.Equal((300f, 400f), Times(0, 2));
        Assert.Equal((500f, 600f), Times(1, 0));
        Assert.True(Part(1, 0).transform.position.y < Part(0, 0).transform.position.y);
        Assert.Equal("Hello world\nSecond", Scene.EditorFullText.text);
    }

    [Fact]
    public void ClickSelects_DoubleClickEditsTheSyllableText()
    {
        Open();
        var text = Part(0, 2, "Text");

        Click(text);
        Assert.True(Selected(0, 2));
        Click(Part(0, 0, "Text"));
        Assert.True(Selected(0, 0));
        Assert.False(Selected(0, 2));

        // A double-click opens the inline field with the syllable's text; typing commits, hides
        // the field and updates both the element and the joined text.
        Click(text, 2);
        Assert.Equal("world", Scene.EditorInlineEdit.text);
        Host.TypeText(Scene.EditorInlineEdit, "earth");

        Assert.False(Scene.EditorInlineEdit.gameObject.activeSelf);
        Assert.Equal("earth", text.GetComponent<TMP_Text>().text);
        Assert.Equal("Hello earth\nSecond", Scene.EditorFullText.text);
    }

    [Fact]
    public void Drag_MovesBodyOrOneEdge_WithoutSelecting_AndSetsTheCursor()
    {
        Open();

        // The asserts expect 2 px of drag per centisecond: -40 px moves "world" from 300–400 to
        // 280–380, and an edge drag moves only its end, -20 px to 270 and +30 px to 395.
        Drag(0, 2, "Body", -40f);
        Assert.Equal((280f, 380f), Times(0, 2));
        Assert.False(Selected(0, 2));
        Drag(0, 2, "Left", -20f);
        Assert.Equal((270f, 380f), Times(0, 2));
        Drag(0, 2, "Right", 30f);
        Assert.Equal((270f, 395f), Times(0, 2));

        // Only an edge shows the resize cursor; leaving it restores the default, null.
        Host.UiPointerEnter(Part(0, 1, "Right"), At(Part(0, 1, "Right")));
        Assert.Same(Scene.EditorResizeCursor, Cursor.texture);
        Host.UiPointerExit(Part(0, 1, "Right"), Vector2.zero);
        Assert.Null(Cursor.texture);
        Host.UiPointerEnter(Part(0, 1, "Text"), At(Part(0, 1, "Text")));
        Assert.Null(Cursor.texture);
    }

    [Theory]
    [InlineData(2, "Body", -400f, 200f, 300f)]     // the body stops at the previous syllable's end
    [InlineData(1, "Body", 400f, 250f, 300f)]      // and at the next one's start
    [InlineData(2, "Left", -400f, 200f, 400f)]
    [InlineData(2, "Left", 400f, 395f, 400f)]    // minimum length
    [InlineData(1, "Right", 400f, 150f, 300f)]
    [InlineData(1, "Right", -400f, 150f, 155f)]  // minimum length
    public void Drag_StopsAtNeighboursAndAtMinimumLength(int syllable, string part, float dx, float start, float end)
    {
        Open();
        // A 400 px drag overshoots every limit. Bodies keep their length and stop at neighbours:
        // "world" at 200, where "lo " ends, and "lo " at 300, where "world" starts. Edges stop at
        // a neighbour or at 5 cs of length: 395 for the left edge of "world", 155 for the right
        // edge of "lo ".
        Drag(0, syllable, part, dx);
        Assert.Equal((start, end), Times(0, syllable));
    }

    [Theory]
    [InlineData(3, 0, 1)]   // the first character of "lo "
    [InlineData(11, 0, 2)]  // the end of the line belongs to its last syllable
    [InlineData(12, 1, 0)]
    public void FullTextDoubleClick_SelectsTheSyllableAtTheCaret(int caret, int line, int syllable)
    {
        Open();
        // In "Hello world\nSecond" caret 11 is just before the newline and caret 12 is on the "S".
        Host.SetCaret(Scene.EditorFullText, caret);
        Click(Scene.EditorFullText.gameObject, 2);
        Assert.True(Selected(line, syllable));
    }

    [Theory]
    [InlineData("lrc")]
    [InlineData("mp3")]
    public void Save_WritesTimesAndTextsBack(string ext)
    {
        string path = Open(ext);
        // Untouched syllables must keep their times and "world" its dragged 280–380.
        Drag(0, 2, "Body", -40f);
        Click(Part(0, 0, "Text"), 2);
        Host.TypeText(Scene.EditorInlineEdit, "Hey");

        Click(Scene.EditorSave.gameObject);

        var read = LrcLyrics.ReadFile(path).SelectMany(l => l.Syllables).Select(s => (s.Text, s.StartCs, s.EndCs));
        Assert.Equal(new[] { ("Hey", 100, 150), ("lo ", 150, 200), ("world", 280, 380), ("Second", 500, 600) }, read);
        // The LRC file must keep its tag line and first line time at the top.
        if (ext == "lrc") Assert.StartsWith("[ar:Nobody]\n[00:01.00]", System.IO.File.ReadAllText(path));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Save_OnAFileWithoutTimedLyrics_LeavesItAsItWas()
    {
        // MP3 lyrics without time tags: saving must leave every byte as it was.
        string path = NewMp3("plain.mp3", "plain words\nwithout times");
        byte[] before = System.IO.File.ReadAllBytes(path);
        Scene.Load();
        Host.Frame();
        Scene.Collection.OpenKaraokeEditor(path);

        Click(Scene.EditorSave.gameObject);
        Assert.Equal(before, System.IO.File.ReadAllBytes(path));
        Assert.Equal("The file has no timed lyrics: nothing saved", Scene.StatusText.text);
    }
}
