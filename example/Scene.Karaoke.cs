// Karaoke of the main scene: a canvas with the karaoke controller, the view settings and two TMPHardSplitLine lines (current and next).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scene
{
    public static KARAOKECONTROLLER Karaoke;
    public static ViewPrefController ViewPref;
    public static TMPHardSplitLine[] KaraokeLines;

    static partial void BuildKaraoke()
    {
        // Контроллеры на корне канваса: их Awake идёт раньше OnEnable строк, которые читают tmp1KaraokeLine и viewPrefController
        var canvas = Root("KaraokeCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster),
            typeof(KARAOKECONTROLLER), typeof(ViewPrefController));
        Karaoke = canvas.GetComponent<KARAOKECONTROLLER>();
        ViewPref = canvas.GetComponent<ViewPrefController>();
        KaraokeLines = new[] { KaraokeLine(canvas, "Line1", 80), KaraokeLine(canvas, "Line2", -80) };

        Set(Karaoke, "firstLine", KaraokeLines[0]);
        Set(Karaoke, "secondLine", KaraokeLines[1]);
        Set(ViewPref, "karaokeTexts", new List<TMP_Text> { KaraokeLines[0].pastText, KaraokeLines[0].futureText, KaraokeLines[1].pastText, KaraokeLines[1].futureText });
    }

    private static TMPHardSplitLine KaraokeLine(GameObject canvas, string name, float y)
    {
        var go = Child(canvas, name, typeof(TMPHardSplitLine));
        var root = Place(go, new Vector2(0, 0.5f), new Vector2(1, 0.5f), new Vector2(0, y), new Vector2(-100, 120));
        var line = go.GetComponent<TMPHardSplitLine>();
        line.lineRoot = root;
        (line.pastMaskRect, line.pastContentRect, line.pastText) = KaraokeLayer(go, "Past");
        (line.futureMaskRect, line.futureContentRect, line.futureText) = KaraokeLayer(go, "Future");
        return line;
    }

    /// <summary>Mask, content and text of one layer; TMPHardSplitLine places and sizes them itself.</summary>
    private static (RectTransform, RectTransform, TMP_Text) KaraokeLayer(GameObject line, string name)
    {
        var mask = Child(line, name + "Mask");
        var content = Child(mask, name + "Content");
        var text = Tmp(content, name + "Text", "", Vector2.zero, Vector2.zero);
        Stretch(text.gameObject);
        text.alignment = TextAlignmentOptions.Midline;
        text.enableWordWrapping = false;
        text.raycastTarget = false;
        return (Place(mask, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(0, 120)), content.GetComponent<RectTransform>(), text);
    }
}
