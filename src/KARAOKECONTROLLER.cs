/*
 * Keeps the parsed lyric lines of one track. Each frame it turns the time since StartKFN into
 * centiseconds, finds the current line and syllable, and passes them to two TMPHardSplitLine
 * renderers. The first renderer shows the sung line with per-syllable progress; the second shows
 * the next line. StartKFN loads the lines through LrcLyrics.ReadFile, moves the "playing" class to
 * the new list item, and logs the start with PlayLogManager. Update clears both renderers and
 * stops once the last line has ended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Караоке: читает размеченный текст трека (LrcLyrics) и каждый кадр выводит текущую строку
/// (по слогам) на первую TMPHardSplitLine, следующую — на вторую. Звук здесь не играет.
/// </summary>
public class KARAOKECONTROLLER : MonoBehaviour
{
    /// <summary>
    /// Times are in centiseconds from the track start, as LrcLyrics produces them.
    /// </summary>
    public class KaraokeSyllable
    {
        public string Text;
        public int StartCs;
        public int EndCs;
    }

    public class KaraokeLine
    {
        public int StartCs;
        public int EndCs;
        public List<KaraokeSyllable> Syllables = new List<KaraokeSyllable>();
        public string Text => string.Concat(Syllables.Select(s => s.Text));
    }

    [SerializeField] private TMPHardSplitLine firstLine;
    [SerializeField] private TMPHardSplitLine secondLine;
    [SerializeField] private Color colorPast = new Color(1f, 0.75f, 0.1f);
    [SerializeField] private Color colorFuture = Color.white;

    /// <summary>
    /// null while nothing is playing; Update returns early in that case.
    /// </summary>
    private List<KaraokeLine> _lines;
    private float _startTime;
    private VisualElement _playingItem;

    void Awake()
    {
        ApplicationData.KARAOKECONTROLLER = this;
        ApplicationData.tmp1KaraokeLine = firstLine.futureText;
    }

    public void StartKFN(string path, VisualElement item)
    {
        List<KaraokeLine> lines = null;
        // A read error is logged and handled like missing lyrics. The method returns before any
        // state changes, so the previous track keeps playing.
        try { lines = LrcLyrics.ReadFile(path); }
        catch (Exception ex) { Debug.LogWarning("Lyrics: " + ex.Message); }

        if (lines == null)
        {
            if (ApplicationData.StringInfo != null)
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? "No karaoke lyrics in " + Path.GetFileName(path)
                    : "Нет караоке-текста в " + Path.GetFileName(path);
            return;
        }

        _playingItem?.RemoveFromClassList("playing");
        _playingItem = item;
        _playingItem?.AddToClassList("playing");

        _lines = lines;
        // This is the time base for Update: 3.5 s after this call, cs is 350.
        _startTime = Time.time;
        PlayLogManager.Instance.AddStart(path);
    }

    void Update()
    {
        if (_lines == null) return;
        float cs = (Time.time - _startTime) * 100f;

        // Текущая строка — последняя начавшаяся (до начала первой — первая)
        int current = Math.Max(0, _lines.FindLastIndex(l => l.StartCs <= cs));
        var line = _lines[current];
        // Lines before the last stay on screen, fully past, until the next one starts. Only the
        // end of the last line clears the display, and setting _lines to null stops the work in
        // Update.
        if (current == _lines.Count - 1 && cs >= line.EndCs)
        {
            firstLine.RenderFutureOnly("", colorFuture);
            secondLine.RenderFutureOnly("", colorFuture);
            _playingItem?.RemoveFromClassList("playing");
            _lines = null;
            return;
        }

        // -1 до первого слога, Count после последнего
        int index = cs >= line.EndCs ? line.Syllables.Count : line.Syllables.FindLastIndex(s => s.StartCs <= cs);
        // Progress within the current syllable. For a syllable from 100 to 150 at cs 120, progress
        // is 0.4. A zero-length syllable counts as done (1). For index -1 or Count, progress stays
        // 0.
        float progress = 0f;
        if (index >= 0 && index < line.Syllables.Count)
        {
            var s = line.Syllables[index];
            progress = s.EndCs > s.StartCs ? (cs - s.StartCs) / (s.EndCs - s.StartCs) : 1f;
        }

        firstLine.Render(line, index, progress, colorPast, colorFuture);
        // On the last line the second renderer gets an empty string.
        secondLine.RenderFutureOnly(current + 1 < _lines.Count ? _lines[current + 1].Text : "", colorFuture);
    }
}
