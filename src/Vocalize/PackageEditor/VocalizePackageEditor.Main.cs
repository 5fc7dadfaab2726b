/*
 * Loads timed lyrics from a file through LrcLyrics.ReadFile, shows one timeline row per line with
 * one block per syllable, and mirrors the text in a full-text field. Pointer handlers on each
 * block's parts call back into the drag, selection and inline-edit methods here. These change the
 * same KaraokeLine objects the views show, and Save writes them back with LrcLyrics.WriteFile.
 * Selection, editing and dragging all keep index pairs into _lines and _views, which BuildTimeline
 * rebuilds as parallel lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using KaraokeLine = KARAOKECONTROLLER.KaraokeLine;

namespace Vocalize.PackageEditor
{
/// <summary>
/// Редактор разметки текста: таймлайн слогов (одна строка таймлайна на строку текста), полный текст
/// и сохранение обратно в тег mp3 или в .lrc.
/// </summary>
public partial class VocalizePackageEditor : MonoBehaviour
{
    public Canvas canvas;

    // Fixed timeline scale: 2 px per centisecond, 200 px per second.
    public const float PixelsPerCs = 2f;
    /// <summary>
    /// Rows are 70 px apart, and blocks are 60 px tall (RowHeight - 10), leaving a 10 px gap.
    /// </summary>
    private const float RowHeight = 70f;
    private const float EdgeWidth = 6f;
    /// <summary>
    /// The shortest syllable an edge drag allows: 5 cs, which is 10 px on the timeline.
    /// </summary>
    private const int MinSyllableCs = 5;

    [SerializeField] private RectTransform timelineContent;
    [SerializeField] private TMP_InputField fullTextInput;
    [SerializeField] private TMP_InputField inlineEditInput;
    [SerializeField] private Button saveButton;
    [SerializeField] private Texture2D timelineResizeCursor;
    [SerializeField] private Vector2 timelineResizeCursorHotspot = new Vector2(16f, 16f);
    [SerializeField] private Color syllableColor = new Color(0.25f, 0.45f, 0.8f);
    [SerializeField] private Color selectedSyllableColor = new Color(1f, 0.75f, 0.2f);
    [SerializeField] private Color edgeColor = new Color(0.1f, 0.2f, 0.4f);

    internal sealed partial class FullTextInputPointerHandler
    {
        internal VocalizePackageEditor _editor;
    }

    private sealed class SyllableView
    {
        public RectTransform Rect;
        public Image Body;
        public TextMeshProUGUI Label;
    }

    private string _path;
    private List<KaraokeLine> _lines = new List<KaraokeLine>();
    /// <summary>
    /// _views[l][s] shows _lines[l].Syllables[s]; both lists are indexed the same way.
    /// </summary>
    private readonly List<List<SyllableView>> _views = new List<List<SyllableView>>();
    /// <summary>
    /// -1 means no syllable is selected.
    /// </summary>
    private int _selectedLine = -1, _selectedSyllable = -1;
    private int _editLine = -1, _editSyllable = -1;

    // Состояние текущего перетаскивания
    private bool _dragging, _dragMoved, _hasLastDragPointer;
    private int _dragLine, _dragSyllable;
    private Vector2 _lastDragPointer;
    /// <summary>
    /// The frame in which a drag that really moved the syllable ended; -1 when there is none.
    /// </summary>
    private int _dragClickFrame = -1;

    private void Awake()
    {
        // The handler type is internal to the editor, so it is added here rather than in the scene.
        fullTextInput.gameObject.AddComponent<FullTextInputPointerHandler>()._editor = this;
        inlineEditInput.onEndEdit.AddListener(EndInlineSyllableEdit);
        saveButton.onClick.AddListener(Save);
    }

    public void OpenFromPath(string path)
    {
        _path = path;
        // A null result (no lyrics, or neither .mp3 nor .lrc) becomes an empty list. The timeline
        // is then empty and Save refuses to write.
        _lines = LrcLyrics.ReadFile(path) ?? new List<KaraokeLine>();
        if (_lines.Count == 0 && ApplicationData.StringInfo != null)
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                ? "The file has no timed lyrics"
                : "В файле нет размеченного текста";

        // The old indices pointed into the previous file's lines, so selection, editing and
        // dragging are cleared.
        _selectedLine = _selectedSyllable = -1;
        _editLine = -1;
        _dragging = false;
        inlineEditInput.gameObject.SetActive(false);
        BuildTimeline();
        RefreshFullText();
    }

    private void BuildTimeline()
    {
        foreach (var row in _views)
            foreach (var view in row)
                Destroy(view.Rect.gameObject);
        _views.Clear();

        int endCs = 0;
        for (int l = 0; l < _lines.Count; l++)
        {
            var row = new List<SyllableView>();
            _views.Add(row);
            for (int s = 0; s < _lines[l].Syllables.Count; s++)
            {
                row.Add(CreateSyllableView(l, s));
                LayoutSyllable(l, s);
                endCs = Math.Max(endCs, _lines[l].Syllables[s].EndCs);
            }
        }
        // Width comes from the latest syllable end: ending at 12000 cs (two minutes) gives 24000
        // px. Height is the row count × 70.
        timelineContent.sizeDelta = new Vector2(endCs * PixelsPerCs, _lines.Count * RowHeight);
    }

    /// <summary>
    /// Слог на таймлайне: в верхней половине тело (перетаскивание) с краями слева и справа, в нижней
    /// текст (выбор и правка). Части — соседи, а не дети тела, чтобы наведение на текст не давало
    /// курсор перетаскивания.
    /// </summary>
    private SyllableView CreateSyllableView(int l, int s)
    {
        // The top-left anchor and pivot make anchoredPosition the block's top-left corner in
        // content space.
        var rect = (RectTransform)new GameObject($"Syllable {l}.{s}", typeof(RectTransform)).transform;
        rect.SetParent(timelineContent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        // Left pivot: the body's grab offset is measured from its left end.
        var body = AddPart<Image>(rect, "Body", new Vector2(0f, 0.5f), Vector2.one, new Vector2(0f, 0.5f), Vector2.zero, l, s, TimelineSyllableDragMode.Body);
        body.color = syllableColor;
        // The edges are 6 px strips covering the top half at the left and right ends, next to the
        // body.
        AddPart<Image>(rect, "Left", new Vector2(0f, 0.5f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(EdgeWidth, 0f), l, s, TimelineSyllableDragMode.LeftBoundary).color = edgeColor;
        AddPart<Image>(rect, "Right", new Vector2(1f, 0.5f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(EdgeWidth, 0f), l, s, TimelineSyllableDragMode.RightBoundary).color = edgeColor;
        // The label fills the bottom half across the block's full width.
        var label = AddPart<TextMeshProUGUI>(rect, "Text", Vector2.zero, new Vector2(1f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, l, s, TimelineSyllableDragMode.SelectOnly);
        label.fontSize = 18f;
        label.enableWordWrapping = false;
        label.text = _lines[l].Syllables[s].Text;
        return new SyllableView { Rect = rect, Body = body, Label = label };
    }

    /// <summary>
    /// Each part gets its own drag handler, fixed to l, s and a mode. The indices are only valid
    /// for this build of the timeline.
    /// </summary>
    private T AddPart<T>(RectTransform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 sizeDelta, int l, int s, TimelineSyllableDragMode mode) where T : Graphic
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.sizeDelta = sizeDelta;
        rect.anchoredPosition = Vector2.zero;
        var graphic = go.AddComponent<T>();
        go.AddComponent<TimelineSyllableDragHandler>().Initialize(this, l, s, mode);
        return graphic;
    }

    private void LayoutSyllable(int l, int s)
    {
        var syllable = _lines[l].Syllables[s];
        var rect = _views[l][s].Rect;
        rect.anchoredPosition = new Vector2(syllable.StartCs * PixelsPerCs, -l * RowHeight);
        rect.sizeDelta = new Vector2((syllable.EndCs - syllable.StartCs) * PixelsPerCs, RowHeight - 10f);
    }

    private void RefreshFullText() => fullTextInput.SetTextWithoutNotify(string.Join("\n", _lines.Select(line => line.Text)));

    // Начало слога в полном тексте: строки разделены '\n'
    private int FullTextOffset(int lineIndex, int syllableIndex)
    {
        int offset = 0;
        for (int l = 0; l < lineIndex; l++) offset += _lines[l].Text.Length + 1;
        for (int s = 0; s < syllableIndex; s++) offset += _lines[lineIndex].Syllables[s].Text.Length;
        return offset;
    }

    internal void OnFullTextDoubleClick()
    {
        // Walks the cumulative syllable ends, adding 1 per line break. A caret on a boundary
        // inside a line picks the following syllable: with "ab"+"c", caret 2 selects "c". A caret
        // past the end of the text selects nothing.
        int caret = fullTextInput.stringPosition, offset = 0;
        for (int l = 0; l < _lines.Count; l++)
        {
            var syllables = _lines[l].Syllables;
            for (int s = 0; s < syllables.Count; s++)
            {
                offset += syllables[s].Text.Length;
                // A caret at the end of a line belongs to its last syllable.
                if (caret < offset || (caret == offset && s == syllables.Count - 1))
                {
                    SelectSyllable(l, s, false);
                    return;
                }
            }
            offset++;
        }
    }

    internal void SetTimelineDragCursor(bool active)
    {
        if (active) Cursor.SetCursor(timelineResizeCursor, timelineResizeCursorHotspot, CursorMode.Auto);
        else Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    internal void BeginPointerTimelineDrag(int lineIndex, int syllableIndex, TimelineSyllableDragMode mode, PointerEventData eventData, RectTransform rect)
    {
        // Pointer down and begin drag of one gesture both call this; the second call keeps the state.
        if (_dragging && _dragLine == lineIndex && _dragSyllable == syllableIndex)
            return;

        // A new gesture: nothing has moved yet, and the first pointer position is always applied.
        _dragging = true;
        _dragMoved = false;
        _hasLastDragPointer = false;
        _dragLine = lineIndex;
        _dragSyllable = syllableIndex;
    }

    internal void EndDragSyllable(int lineIndex, int syllableIndex)
    {
        if (!_dragging)
            return;

        _dragging = false;
        // Клик, завершающий настоящий сдвиг (в том же кадре), не выбирает слог
        if (_dragMoved)
            _dragClickFrame = Time.frameCount;
        _dragMoved = false;
    }

    internal bool ConsumeLastTimelineDragClick()
    {
        // True only in the frame the moving drag ended. The flag is cleared either way, so only
        // the first check can consume it.
        bool consumed = _dragClickFrame == Time.frameCount;
        _dragClickFrame = -1;
        return consumed;
    }

    /// <summary>
    /// Skips work when the pointer has not moved since the last applied drag step.
    /// </summary>
    internal bool ShouldApplyTimelineDrag(Vector2 pointerPosition) => !_hasLastDragPointer || pointerPosition != _lastDragPointer;

    internal void DragSyllableToPointer(int lineIndex, int syllableIndex, TimelineSyllableDragMode mode, PointerEventData eventData, RectTransform rect, float grabOffsetX)
    {
        _lastDragPointer = eventData.position;
        _hasLastDragPointer = true;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(timelineContent, eventData.position, eventData.pressEventCamera, out Vector2 local);
        // Pointer x relative to the content's left edge, minus the grab offset, divided by 2 px
        // and rounded. A local x of 603 with a grab of 3 gives 300 cs.
        int pointerCs = Mathf.RoundToInt((local.x - timelineContent.rect.xMin - grabOffsetX) / PixelsPerCs);

        var line = _lines[lineIndex];
        var syllable = line.Syllables[syllableIndex];
        // Соседи: конец предыдущего слога и начало следующего в той же строке
        int previousEnd = syllableIndex > 0 ? line.Syllables[syllableIndex - 1].EndCs : 0;
        // With no next syllable, the limit is int.MaxValue and the right side is open.
        int nextStart = syllableIndex + 1 < line.Syllables.Count ? line.Syllables[syllableIndex + 1].StartCs : int.MaxValue;
        int start = syllable.StartCs, end = syllable.EndCs;
        switch (mode)
        {
            case TimelineSyllableDragMode.Body:
                int length = end - start;
                // The body keeps its length between its neighbours. With previous end 100, next
                // start 300, length 50 and pointer 280, start is clamped to 250 and end becomes
                // 300.
                start = Mathf.Clamp(pointerCs, previousEnd, nextStart - length);
                end = start + length;
                break;
            case TimelineSyllableDragMode.LeftBoundary:
                // The left edge can go back to the previous syllable's end, but stays at least 5
                // cs before this syllable's end.
                start = Mathf.Clamp(pointerCs, previousEnd, end - MinSyllableCs);
                break;
            case TimelineSyllableDragMode.RightBoundary:
                end = Mathf.Clamp(pointerCs, start + MinSyllableCs, nextStart);
                break;
        }
        // If nothing changed, _dragMoved stays false, so the click that ends the gesture still
        // selects.
        if (start == syllable.StartCs && end == syllable.EndCs)
            return;

        syllable.StartCs = start;
        syllable.EndCs = end;
        // The line keeps its own start unless its first syllable moves before it; it ends with its last syllable.
        line.StartCs = Math.Min(line.StartCs, line.Syllables[0].StartCs);
        line.EndCs = line.Syllables[line.Syllables.Count - 1].EndCs;
        _dragMoved = true;
        // Only the dragged block is re-laid out, since no other syllable's times changed.
        LayoutSyllable(lineIndex, syllableIndex);
    }

    internal void SelectSyllable(int lineIndex, int syllableIndex, bool fromUser)
    {
        // Restores the normal colour of the previously selected block before the new one is
        // coloured.
        if (_selectedLine >= 0)
            _views[_selectedLine][_selectedSyllable].Body.color = syllableColor;

        _selectedLine = lineIndex;
        _selectedSyllable = syllableIndex;
        _views[lineIndex][syllableIndex].Body.color = selectedSyllableColor;

        // A pick on the timeline also marks the syllable in the full text.
        if (fromUser)
        {
            int offset = FullTextOffset(lineIndex, syllableIndex);
            // Marks the syllable's characters, from its offset up to its length, in the full-text
            // field.
            fullTextInput.selectionAnchorPosition = offset;
            fullTextInput.selectionFocusPosition = offset + _lines[lineIndex].Syllables[syllableIndex].Text.Length;
        }
    }

    internal void BeginInlineSyllableEdit(int lineIndex, int syllableIndex, RectTransform rect)
    {
        // Правка другого слога ещё открыта: сначала завершить её
        if (_editLine >= 0)
            inlineEditInput.DeactivateInputField();

        // Picking with fromUser true also marks the syllable in the full text.
        SelectSyllable(lineIndex, syllableIndex, true);
        _editLine = lineIndex;
        _editSyllable = syllableIndex;

        var field = (RectTransform)inlineEditInput.transform;
        inlineEditInput.gameObject.SetActive(true);
        field.pivot = rect.pivot;
        // The field is placed over the clicked part with the same pivot and height, and at least
        // 120 px wide so short syllables stay editable.
        field.sizeDelta = new Vector2(Mathf.Max(rect.rect.width, 120f), rect.rect.height);
        field.position = rect.position;
        inlineEditInput.SetTextWithoutNotify(_lines[lineIndex].Syllables[syllableIndex].Text);
        inlineEditInput.ActivateInputField();
    }

    private void EndInlineSyllableEdit(string text)
    {
        if (_editLine < 0)
            return;

        int l = _editLine, s = _editSyllable;
        // Cleared first, so a repeated end-edit call for the same session returns at the guard
        // above.
        _editLine = -1;
        // An empty syllable would be written as a closing time mark and lost, so it keeps its text.
        if (!string.IsNullOrEmpty(text))
        {
            // Only the text changes; the syllable's times, and so the block's width, stay the
            // same.
            _lines[l].Syllables[s].Text = text;
            _views[l][s].Label.text = text;
            RefreshFullText();
        }
        inlineEditInput.gameObject.SetActive(false);
    }

    private void Save()
    {
        if (string.IsNullOrEmpty(_path))
            return;
        // A file opened with no timed lyrics keeps what it holds (an mp3 tag's plain text, say).
        if (_lines.Count == 0)
        {
            if (ApplicationData.StringInfo != null)
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? "The file has no timed lyrics: nothing saved"
                    : "В файле нет размеченного текста: ничего не сохранено";
            return;
        }

        // An mp3 gets the lines in its lyrics tag after the header. Any other path is written as
        // .lrc, keeping the tag lines the file already held.
        LrcLyrics.WriteFile(_path, _lines);
        if (ApplicationData.StringInfo != null)
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Lyrics saved" : "Текст сохранён";
    }
}
}
