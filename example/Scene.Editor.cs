// Lyrics timing editor of the main scene: the inactive editor object with its own canvas (timeline and full text with a divider between them, inline edit field, save and close buttons); the timeline's elements are made in code when a file opens.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Vocalize.PackageEditor;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;

public static partial class Scene
{
    public static VocalizePackageEditor Editor;
    public static RectTransform EditorTimeline, EditorTimelinePanel, EditorFullTextPanel;
    public static CanvasDivider PanelDivider;
    public static TMP_InputField EditorFullText, EditorInlineEdit;
    public static Button EditorSave, EditorClose;
    public static Texture2D EditorResizeCursor;
    public static readonly Color EditorSelectedColor = new Color(1f, 0.75f, 0.2f);

    static partial void BuildEditor()
    {
        // Редактор выключен, пока его не откроет CollectionController.OpenKaraokeEditor; Load его не включает
        var editor = new GameObject("PackageEditor");
        editor.SetActive(false);
        Editor = editor.AddComponent<VocalizePackageEditor>();

        var canvas = Child(editor, "PackageEditorCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        Editor.canvas = canvas.GetComponent<Canvas>();
        Editor.canvas.sortingOrder = 10;
        var background = Child(canvas, "Background", typeof(Image));
        Stretch(background);
        background.GetComponent<Image>().color = new Color(0.08f, 0.08f, 0.1f);

        // Таймлайн сверху, полный текст снизу, между ними разделитель (верх/низ)
        EditorTimelinePanel = Place(Child(canvas, "TimelinePanel", typeof(Image)), new Vector2(0f, 0.35f), Vector2.one, Vector2.zero, Vector2.zero);
        EditorTimelinePanel.GetComponent<Image>().color = new Color(0.12f, 0.12f, 0.15f);
        EditorTimeline = Place(Child(EditorTimelinePanel.gameObject, "Timeline"), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(40f, -100f), Vector2.zero);
        EditorTimeline.pivot = new Vector2(0f, 1f);
        var divider = Child(canvas, "PanelDivider", typeof(Image), typeof(CanvasDivider));
        Place(divider, new Vector2(0f, 0.35f), new Vector2(1f, 0.35f), Vector2.zero, new Vector2(0f, 10f));
        EditorFullTextPanel = Place(Child(canvas, "FullTextPanel"), Vector2.zero, new Vector2(1f, 0.35f), Vector2.zero, Vector2.zero);
        PanelDivider = divider.GetComponent<CanvasDivider>();
        Set(PanelDivider, "_topOrLeftCanvas", EditorTimelinePanel);
        Set(PanelDivider, "_bottomOrRightCanvas", EditorFullTextPanel);
        Set(PanelDivider, "_isVertical", true);

        EditorFullText = EditorInput(EditorFullTextPanel.gameObject, "FullText", Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-80f, -40f));
        EditorFullText.readOnly = true;
        EditorSave = UiButton(canvas, "Save", "Сохранить", new Vector2(800f, 500f));
        Localize(EditorSave.gameObject, "Save");
        // Закрыть редактор: OnClick выключает его объект, как его связывает инспектор
        EditorClose = UiButton(canvas, "Close", "Закрыть", new Vector2(800f, 440f));
        Localize(EditorClose.gameObject, "Close");
        EditorClose.onClick.AddListener(() => editor.SetActive(false));
        // Поле правки слога последним, поверх таймлайна
        EditorInlineEdit = EditorInput(canvas, "InlineEdit", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(120f, 60f));
        EditorInlineEdit.gameObject.SetActive(false);

        EditorResizeCursor = new Texture2D(32, 32) { name = "ResizeCursor" };
        Set(Editor, "timelineContent", EditorTimeline);
        Set(Editor, "fullTextInput", EditorFullText);
        Set(Editor, "inlineEditInput", EditorInlineEdit);
        Set(Editor, "saveButton", EditorSave);
        Set(Editor, "timelineResizeCursor", EditorResizeCursor);
        Set(Editor, "selectedSyllableColor", EditorSelectedColor);
        canvas.SetActive(false);
    }

    private static TMP_InputField EditorInput(GameObject parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
    {
        var go = Child(parent, name, typeof(Image), typeof(TMP_InputField));
        Place(go, anchorMin, anchorMax, position, size);
        var input = go.GetComponent<TMP_InputField>();
        var text = Child(go, "Text", typeof(TextMeshProUGUI));
        Stretch(text);
        input.textComponent = text.GetComponent<TextMeshProUGUI>();
        input.textComponent.fontSize = 24;
        return input;
    }
}
