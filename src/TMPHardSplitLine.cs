using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Жёсткий сплит строки:
/// - top (past): видимость ТОЛЬКО по слогу (результат/прогресс)
/// - bottom (future): видимость ТОЛЬКО по слогу (остаток/прогресс)
///
/// Пиксельная стабилизация:
/// - Делаем особенность: позиции и ширины snap на пиксельную сетку Canvas (unit = 1 px на экране).
/// - Содержимое делаем "якорным" (content не двигается внутри маски, маска двигается/меняет ширину).
///
/// Sub-pixel дрожание отдельных букв:
/// - НЕ используем ForceMeshUpdate() / Canvas.ForceUpdateCanvases() каждый кадр (это провоцирует перестройку меша и растеризацию в разных пикселях).
/// - Длину считаем через TMP_TextInfo (geometry), без текстуры.
/// </summary>
public class TMPHardSplitLine : MonoBehaviour
{
    /// <summary>
    /// Root of the line in whose local space all edges, widths and mask positions are measured;
    /// Awake falls back to this object's own RectTransform when left empty.
    /// </summary>
    public RectTransform lineRoot;

    public RectTransform pastMaskRect;
    public RectTransform pastContentRect;
    public TMP_Text pastText;

    public RectTransform futureMaskRect;
    public RectTransform futureContentRect;
    public TMP_Text futureText;

    /// <summary>
    /// Serialized but not read anywhere in this class, so changing it has no effect on rendering.
    /// </summary>
    [SerializeField] private float smooth = 35f;

    private float _cutXCurrent = float.NaN;

    /// <summary>
    /// Hide threshold in screen pixels; a layer is switched off once its mask is narrower than
    /// this, e.g. 0.6 px becomes 0.3 units when _unitsPerPixel is 0.5.
    /// </summary>
    private const float HIDE_EPS_PX = 0.6f;
    /// <summary>
    /// Snap distance to the line ends in screen pixels, so a cut a quarter pixel from either end
    /// lands exactly on that end and leaves no sliver.
    /// </summary>
    private const float END_EPS_PX  = 0.25f;

    private string _lastPlain;
    /// <summary>
    /// Starts at int.MinValue so the first Render call always sees a changed syllable index.
    /// </summary>
    private int _lastSyllIndex = int.MinValue;

    private Canvas _canvas;
    private float _unitsPerPixel = 1f;

    /// <summary>
    /// Underscores in syllable text are drawn as spaces; the string is only copied when it actually
    /// contains one.
    /// </summary>
    private static string Normalize(string s) => s.IndexOf('_') >= 0 ? s.Replace('_', ' ') : s;

    /// <summary>
    /// Order matters: the canvas scale must be cached before any snapping, and the static layout
    /// must be fixed before the first mesh build measures glyphs.
    /// </summary>
    void Awake()
    {
        if (!lineRoot) lineRoot = (RectTransform)transform;

        CacheCanvas();
        CloneTMPSettings();
        FixStaticLayoutOnce();
        ForceUpdateMesh();
    }

    private void Start()
    {
        ApplyFutureOnlyInternal();
        var _font = ApplicationData.tmp1KaraokeLine.font;
            futureText.font = _font;
            pastText.font = _font;
        if(ApplicationData.toggleGlow)
            ApplicationData.viewPrefController.ApplyGlowToAllTexts();
        else
            ApplicationData.viewPrefController.DisableGlowOnAllTexts();
    }

    void OnEnable()
    {
        ApplyFutureOnlyInternal();
        var _font = ApplicationData.tmp1KaraokeLine.font;
            futureText.font = _font;
            pastText.font = _font;
        if(ApplicationData.toggleGlow)
            ApplicationData.viewPrefController.ApplyGlowToAllTexts();
        else
            ApplicationData.viewPrefController.DisableGlowOnAllTexts();

    }

    public void ApplyFontSettings()
    {
        futureText.fontSize = ApplicationData.fontSize;
        pastText.fontSize = ApplicationData.fontSize;
        futureText.font = ApplicationData.fontAsset;
        pastText.font = ApplicationData.fontAsset;
    }

/// <summary>
/// Moving the line under another canvas changes its scale factor, so the pixel unit is recomputed.
/// </summary>
void OnTransformParentChanged()
    {
        CacheCanvas();
    }

    private void CacheCanvas()
    {
        // Берём canvas из иерархии.
        _canvas = GetComponentInParent<Canvas>();

        // unitsPerPixel = 1 / (scaleFactor * lineRootScaleX)
        // scaleFactor — важен для Overlay/ScreenSpace изменения масштаба в CanvasScaler.
        Canvas root = _canvas != null ? _canvas.rootCanvas : null;
        float scaleFactor = root != null ? root.scaleFactor : 1f;
        if (scaleFactor <= 0f) scaleFactor = 1f;

        float parentScaleX = lineRoot ? lineRoot.lossyScale.x : 1f;
        if (Mathf.Abs(parentScaleX) < 1e-6f) parentScaleX = 1f;

        // Example: scaleFactor 2 and lossyScale.x 1 give 0.5 local units per screen pixel. Zero or
        // negative factors and near-zero scales fall back to 1 to avoid division by zero.
        _unitsPerPixel = 1f / (scaleFactor * parentScaleX);
    }

    // Snap "фактического края" (границы) — НЕ центра.
    // Это критично для стабильной ширины/позиции.
    private float SnapEdge(float x)
    {
        float u = _unitsPerPixel;
        return Mathf.Round(x / u) * u;
    }

    // Snap центра на половине пикселя.
    // Это нужно ТОЛЬКО для точного выравнивания content так,
    // чтобы масштаб (scale) content НЕ менялся на субпиксель̆ные значения и не было "дрожания".
    private float SnapCenter(float x)
    {
        // Half-pixel step: the centre of a whole-pixel width can fall halfway between pixels, e.g.
        // width 3 px from edge 0 gives a centre of 1.5 px, which a whole-pixel snap would shift.
        float u = 0.5f * _unitsPerPixel;
        return Mathf.Round(x / u) * u;
    }

    // Обобщённый snap (по сетке сдвигов)
    private float Snap(float x)
    {
        float u = _unitsPerPixel;
        return Mathf.Round(x / u) * u;
    }

    /// <summary>
    /// Past text copies every layout-relevant setting from future text so both lay out identical
    /// glyph positions; otherwise the cut would not line up between the two layers.
    /// </summary>
    private void CloneTMPSettings()
    {
        if (!pastText || !futureText) return;

        pastText.font = futureText.font;

        // ВАЖНО: TMP использует sharedMaterial, который содержит атлас.
        // Если два TMP‑компонента имеют разные материалы (другие мягкие края,
        // другие внутренние значения), их визуальный вес может немного отличаться
        // и создавать ощущение разной яркости/сглаживания.
        // Мы делаем верхний текст использовать тот же sharedMaterial,
        // что и нижний (futureText). Это гарантирует одинаковую яркость.
        if (futureText.fontSharedMaterial != null)
            pastText.fontSharedMaterial = futureText.fontSharedMaterial;

        pastText.enableAutoSizing = futureText.enableAutoSizing;
        pastText.fontSize = futureText.fontSize;
        pastText.fontSizeMin = futureText.fontSizeMin;
        pastText.fontSizeMax = futureText.fontSizeMax;

        pastText.fontStyle = futureText.fontStyle;
        pastText.alignment = futureText.alignment;

        pastText.characterSpacing = futureText.characterSpacing;
        pastText.wordSpacing = futureText.wordSpacing;
        pastText.lineSpacing = futureText.lineSpacing;
        pastText.paragraphSpacing = futureText.paragraphSpacing;

        pastText.enableWordWrapping = futureText.enableWordWrapping;
        pastText.overflowMode = futureText.overflowMode;

        pastText.extraPadding = futureText.extraPadding;
        pastText.enableKerning = futureText.enableKerning;
        pastText.richText = futureText.richText;
    }

    private void FixStaticLayoutOnce()
    {
        if (pastContentRect) SetupContentRect(pastContentRect);
        if (futureContentRect) SetupContentRect(futureContentRect);
        // Pivot 0 keeps the past mask's left edge fixed while it grows to the right.
        if (pastMaskRect) SetupMaskRect(pastMaskRect, pivotX: 0f); // клип слева
        // Pivot 1 keeps the future mask's right edge fixed while it shrinks towards it.
        if (futureMaskRect) SetupMaskRect(futureMaskRect, pivotX: 1f); // клип справа
    }

    private void SetupMaskRect(RectTransform mask, float pivotX)
    {
        // Masks are reparented under lineRoot so their anchoredPosition is in the same local space
        // as the measured glyph edges.
        mask.SetParent(lineRoot, false);
        mask.anchorMin = new Vector2(0.5f, 0.5f);
        mask.anchorMax = new Vector2(0.5f, 0.5f);
        mask.pivot = new Vector2(pivotX, 0.5f);
        mask.anchoredPosition = Vector2.zero;
        mask.localScale = Vector3.one;
    }

    private void SetupContentRect(RectTransform content)
    {
        content.anchorMin = new Vector2(0.5f, 0.5f);
        content.anchorMax = new Vector2(0.5f, 0.5f);
        content.pivot = new Vector2(0.5f, 0.5f);
        content.anchoredPosition = Vector2.zero;
        content.localScale = Vector3.one;
    }

    /// <summary>
    /// Принудительно перестраиваем геометрию TMP и синхронизируем размеры контейнеров content под lineRoot.
    /// </summary>
    private void ForceUpdateMesh()
    {
        // Content rects are sized to lineRoot before meshes are rebuilt, so glyph positions come
        // from the final layout width.
        UpdateContentSizes();

        futureText?.ForceMeshUpdate();
        pastText?.ForceMeshUpdate();

    }

    private void UpdateContentSizes()
    {
        float w = lineRoot.rect.width;
        float h = lineRoot.rect.height;

        if (pastContentRect)
        {
            pastContentRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w);
            pastContentRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
        }

        if (futureContentRect)
        {
            futureContentRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w);
            futureContentRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
        }
    }

    /// <summary>
    /// Геометрическая длина используемой части строки (без текстуры).
    /// Берём bbox buffer’ов видимых глифов (bottomLeft/topRight), а не char.xAdvance — иначе будет "дробление" по пробелам.
    /// </summary>
    private bool TryGetVisibleBoundsX(TMP_Text text, out float left, out float right)
    {
        left = float.PositiveInfinity;
        right = float.NegativeInfinity;

        var ti = text.textInfo;
        for (int i = 0; i < ti.characterCount; i++)
        {
            var c = ti.characterInfo[i];
            if (!c.isVisible) continue;

            left = Mathf.Min(left, c.bottomLeft.x);
            right = Mathf.Max(right, c.topRight.x);
        }

        // Returns false when no glyph is visible, for example with empty or all-whitespace text;
        // callers then leave the masks unchanged.
        if (!float.IsFinite(left) || !float.IsFinite(right) || right <= left)
            return false;

        return true;
    }

public void Render(KARAOKECONTROLLER.KaraokeLine line, int syllIndex, float progress01, Color colorPast, Color colorFuture)
{
    // Quietly does nothing until every text, mask and content reference is assigned.
    if(!pastText || !futureText || !pastMaskRect || !futureMaskRect 
        || !pastContentRect || !futureContentRect) return;
    pastText.fontSize = ApplicationData.fontSize;
    futureText.fontSize = ApplicationData.fontSize;
    
    progress01 = Mathf.Clamp01(progress01);

    var sb = new StringBuilder(256);
    int n = line.Syllables.Count;

    // Character ranges of each syllable in the joined string; for syllables "la" and "lo", spans
    // are [0,2) and [2,4).
    var spanStart = new int[n];
    var spanEnd = new int[n];

    for (int i = 0; i < n; i++)
    {
        spanStart[i] = sb.Length;
        sb.Append(Normalize(line.Syllables[i].Text));
        spanEnd[i] = sb.Length;
    }

    string plain = sb.ToString();
    // Uppercasing happens after the spans are recorded, so spans assume the uppercase text keeps
    // the same length as the original.
    if(ApplicationData.upperCase)
        plain = plain.ToUpper();

    pastText.color = colorPast;
    futureText.color = colorFuture;

    if (_lastPlain != plain)
    {
        pastText.text = plain;
        futureText.text = plain;
        _lastPlain = plain;
        ForceUpdateMesh();
    }
    else if (_lastSyllIndex != syllIndex)
    {
        // иначе TMPro может не ре-раскладывать при тех же строках
        ForceUpdateMesh();
    }
    // Stored before the early returns so a repeated out-of-range index does not rebuild the mesh
    // again.
    _lastSyllIndex = syllIndex;

    // A negative index means nothing is sung yet; an index at or past the count means the whole
    // line is sung.
    if (syllIndex < 0)
    {
        ApplyFutureOnlyInternal();
        return;
    }

    if (syllIndex >= n)
    {
        ApplyPastOnlyInternal();
        return;
    }

    int startChar = spanStart[syllIndex];
    int endChar = spanEnd[syllIndex];

    // --- ищу текущий слог ---
    float curLeft = float.PositiveInfinity;
    float curRight = float.NegativeInfinity;

    TMP_TextInfo ti = futureText.textInfo;
    for (int i = 0; i < ti.characterCount; i++)
    {
        TMP_CharacterInfo c = ti.characterInfo[i];
        if (!c.isVisible) continue;

        int ci = c.index;
        // Matches glyphs through the source string index, so glyphs of other syllables are skipped
        // even when spaces or wrapping shift the glyph order.
        if (ci < startChar || ci >= endChar) continue;

        curLeft = Mathf.Min(curLeft, c.bottomLeft.x);
        curRight = Mathf.Max(curRight, c.topRight.x);
    }

    // A syllable with no visible glyph, such as a lone space, leaves the previous cut in place for
    // this frame.
    if (!float.IsFinite(curLeft) || !float.IsFinite(curRight) || curRight <= curLeft)
        return;


    // Вычисляем позицию разрыва по фактическому положению слога в TMP.
    float currentReveal_local = Mathf.Lerp(curLeft, curRight, progress01);

    // --- определить границы всей строки в локальных координатах lineRoot ---
    float lineLeft, lineRight;
    if (!TryGetVisibleBoundsX(futureText, out lineLeft, out lineRight))
        return;

    // Используются только края строки (без центра) — ширина стабильна.
    lineLeft = SnapEdge(lineLeft);
    lineRight = SnapEdge(lineRight);

    // Clamp для устранения фантомных остатков
    currentReveal_local = SnapEdge(currentReveal_local);
    float eps = END_EPS_PX * _unitsPerPixel;
    if (currentReveal_local >= lineRight - eps) currentReveal_local = lineRight;
    if (currentReveal_local <= lineLeft + eps) currentReveal_local = lineLeft;

    // Ширины масок
    float w_past = Mathf.Max(0f, currentReveal_local - lineLeft);
    float w_fut = Mathf.Max(0f, lineRight - currentReveal_local);

    SetPastMask_LeftFixed(lineLeft, w_past);
    SetFutureMask_RightFixed(lineRight, w_fut);

    // Вместо "красить прозрачным, но текстура остаётся подсвеченной"
    // полностью отключаем ненужный слой. Текст исчезает целиком.
    float hideEps = HIDE_EPS_PX * _unitsPerPixel;
    // Layers are disabled outright instead of tinted, so a zero-width mask leaves no glow or edge
    // pixels behind.
    pastText.enabled = (w_past > hideEps);
    futureText.enabled = (w_fut > hideEps);
}

    private void ApplyPastOnlyInternal()
    {
        float l, r;
        // Both modes measure futureText because it holds the same text and layout as pastText.
        if (!TryGetVisibleBoundsX(futureText, out l, out r)) return;
        l = Snap(l);
        r = Snap(r);

        float w = Mathf.Max(0f, r - l);
        SetPastMask_LeftFixed(l, w);
        SetFutureMask_RightFixed(r, 0f);

        pastText.enabled = true;
        futureText.enabled = false;
    }

    private void ApplyFutureOnlyInternal()
    {
        float l, r;
        if (!TryGetVisibleBoundsX(futureText, out l, out r)) return;
        l = Snap(l);
        r = Snap(r);

        float w = Mathf.Max(0f, r - l);
        SetPastMask_LeftFixed(l, 0f);
        SetFutureMask_RightFixed(r, w);

        pastText.enabled = false;
        futureText.enabled = true;
    }

    /// <summary>
    /// Ключевое: формулы snap — "якорные" (left).
    /// - Маска имеет pivot = 0 (left) и anchoredPosition = leftEdge.
    /// - Контент имеет pivot по центру и НЕ сдвигается внутри маски.
    /// - Ширина маски snap'ается на пиксельную сетку, а смещение контента snap'ится через center
    ///   на половинный шаг (унit/2), чтобы масштаб контента не становился субпиксельным.
    /// </summary>
    private void SetPastMask_LeftFixed(float leftEdge_local, float width)
    {
        width = Mathf.Max(0f, width);

        leftEdge_local = SnapEdge(leftEdge_local);
        width = SnapEdge(width);

        pastMaskRect.anchoredPosition = new Vector2(leftEdge_local, 0f);
        pastMaskRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);

        // center маски в локальных координатах lineRoot
        float maskCenter = SnapCenter(leftEdge_local + width * 0.5f);
        // Content is shifted by the negative mask centre so it stays at the same place in lineRoot
        // however the mask moves or resizes.
        pastContentRect.anchoredPosition = new Vector2(-maskCenter, 0f);
    }

    private void SetFutureMask_RightFixed(float rightEdge_local, float width)
    {
        width = Mathf.Max(0f, width);

        rightEdge_local = SnapEdge(rightEdge_local);
        width = SnapEdge(width);

        futureMaskRect.anchoredPosition = new Vector2(rightEdge_local, 0f);
        futureMaskRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);

        // center маски в локальных координатах lineRoot
        float maskCenter = SnapCenter(rightEdge_local - width * 0.5f);
        futureContentRect.anchoredPosition = new Vector2(-maskCenter, 0f);
    }

    /// <summary>
    /// Совместимость с контроллером: вывести строку целиком как "future".
    /// ВАЖНО: вызывать только когда слога нет (например, idle/пауза).
    /// </summary>
    public void RenderFutureOnly(string plain, Color colorFuture)
    {
        pastText.fontSize = ApplicationData.fontSize;
        futureText.fontSize = ApplicationData.fontSize;
    
        // Font sizes are written before this check, so a missing text reference fails there rather
        // than being skipped.
        if(!pastText || !futureText) return;

        if (ApplicationData.upperCase)
            plain = plain.ToUpperInvariant();

        futureText.color = colorFuture; 
        // Both layers get the future colour, so the line looks uniform if the past layer shows
        // through.
        pastText.color = colorFuture; 

        if (_lastPlain != plain)
        {
            pastText.text = plain;
            futureText.text = plain;
            _lastPlain = plain;
            ForceUpdateMesh();
        }
        else
        {
            // The mesh is rebuilt even for unchanged text so font size changes applied above take
            // effect.
            ForceUpdateMesh();
        }

        ApplyFutureOnlyInternal();
    }
}
