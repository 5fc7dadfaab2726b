/*
 * Scrolls a single-line TextMeshProUGUI leftward across its parent rect in a repeating cycle.
 * Awake and OnEnable force the text into a non-wrapping, left-pivoted layout and size its rect to
 * the measured text. Update measures again whenever the string changes and recomputes the cycle
 * bounds when the parent width drifts. Each pass runs from the text's left edge at the container's
 * right edge (startX) until its right edge passes the container's left edge (endX), with optional
 * pauses at both ends. The shared flags isInDelay and resetAfterDelay decide whether an expired
 * delay resumes scrolling or jumps back to the start.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Универсальная бегущая строка для TMP_Text.
/// Работает без Mask, с длинными текстами и обновлением ширины контейнера.
/// </summary>
[RequireComponent(typeof(TextMeshProUGUI))]
public class TextMarquee : MonoBehaviour
{
    [Header("Настройки бегущей строки")]
    [SerializeField] private float scrollSpeed = 50f;
    [SerializeField] private float startDelay = 2f;
    [SerializeField] private float endDelay = 2f;
    [SerializeField] private bool loop = true;
    [SerializeField] private bool playOnAwake = true;

    [Header("Размер TMP")]
    [SerializeField] private float horizontalPadding = 12f;
    [SerializeField] private float verticalPadding = 4f;
    [SerializeField] private bool ignoreParentLayout = true;

    private TextMeshProUGUI tmpText;
    private RectTransform textRectTransform;
    private RectTransform containerRectTransform;
    private string originalText;
    /// <summary>
    /// Update compares tmpText.text against this, so text assigned directly on the component,
    /// bypassing SetText, is still measured again.
    /// </summary>
    private string lastMeasuredText;

    private float textWidth;
    private float textHeight;
    private float containerWidth;
    private float startX;
    private float endX;

    private bool isPlaying;
    private float delayTimer;
    private bool isInDelay;
    /// <summary>
    /// Set only for the end-of-pass delay, so that when it expires Update jumps back to startX
    /// instead of resuming movement.
    /// </summary>
    private bool resetAfterDelay;
    /// <summary>
    /// Guards against re-entering CalculateTextDimensions while a measurement is already running.
    /// </summary>
    private bool isCalculating;

    private void Awake()
    {
        tmpText = GetComponent<TextMeshProUGUI>();
        textRectTransform = tmpText.rectTransform;
        // May be null when the parent is not a RectTransform; GetContainerWidth then falls back to
        // the text's own width.
        containerRectTransform = textRectTransform.parent as RectTransform;
        originalText = tmpText.text;

        PrepareTextComponent();
        CalculateTextDimensions(true);

        if (playOnAwake)
            Play();
        else
            Pause();
    }

    private void OnEnable()
    {
        if (tmpText == null)
            return;

        PrepareTextComponent();
        CalculateTextDimensions(true);
    }

    private void Update()
    {
        if (tmpText == null || textRectTransform == null)
            return;

        if (tmpText.text != lastMeasuredText)
            CalculateTextDimensions(true);

        float currentContainerWidth = GetContainerWidth();
        // The 0.5 tolerance ignores sub-pixel jitter: widths of 300 and 300.4 do not trigger a
        // recompute.
        if (Mathf.Abs(currentContainerWidth - containerWidth) > 0.5f)
        {
            containerWidth = currentContainerWidth;
            // Only the bounds change here; the text keeps its current position and picks up the
            // new endX on later frames.
            UpdateCycleBounds();
        }

        if (!isPlaying)
            return;

        if (isInDelay)
        {
            delayTimer -= Time.deltaTime;

            if (delayTimer > 0f)
                return;

            isInDelay = false;

            if (resetAfterDelay)
            {
                resetAfterDelay = false;
                // Puts the text at startX and arms the start delay, so returning skips movement
                // this frame.
                ResetPosition(true);
                return;
            }
        }

        // For example, at 50 units per second and a 0.02 s frame, the text moves 1 unit left.
        float nextX = textRectTransform.anchoredPosition.x - scrollSpeed * Time.deltaTime;

        if (nextX <= endX)
        {
            textRectTransform.anchoredPosition = new Vector2(endX, textRectTransform.anchoredPosition.y);

            if (!loop)
            {
                // The text stays at endX, so a later Play alone pauses again on the next frame;
                // Restart or Stop is needed to scroll again.
                Pause();
                return;
            }

            if (endDelay > 0f)
            {
                isInDelay = true;
                delayTimer = endDelay;
                resetAfterDelay = true;
                return;
            }

            ResetPosition(true);
            return;
        }

        textRectTransform.anchoredPosition = new Vector2(nextX, textRectTransform.anchoredPosition.y);
    }

    private void PrepareTextComponent()
    {
        // Disabling wrapping and auto-sizing makes the preferred width a single line's width at a
        // fixed font size.
        tmpText.enableAutoSizing = false;
        tmpText.enableWordWrapping = false;
        tmpText.overflowMode = TextOverflowModes.Overflow;
        tmpText.alignment = TextAlignmentOptions.MidlineLeft;

        Vector2 anchorMin = textRectTransform.anchorMin;
        Vector2 anchorMax = textRectTransform.anchorMax;
        Vector2 pivot = textRectTransform.pivot;

        // With x anchors and pivot at 0, anchoredPosition.x is the distance from the parent's left
        // edge to the text's left edge, which startX and endX assume.
        anchorMin.x = 0f;
        anchorMax.x = 0f;
        pivot.x = 0f;

        textRectTransform.anchorMin = anchorMin;
        textRectTransform.anchorMax = anchorMax;
        textRectTransform.pivot = pivot;

        if (ignoreParentLayout)
        {
            LayoutElement layoutElement = GetComponent<LayoutElement>();
            if (layoutElement == null)
                layoutElement = gameObject.AddComponent<LayoutElement>();

            // Keeps a parent layout group from overriding the size and position set here.
            layoutElement.ignoreLayout = true;
        }
    }

    private void CalculateTextDimensions(bool resetPosition)
    {
        if (isCalculating || tmpText == null || textRectTransform == null)
            return;

        isCalculating = true;

        string currentText = tmpText.text ?? string.Empty;
        lastMeasuredText = currentText;

        PrepareTextComponent();

        // Infinite limits measure the unwrapped text.
        Vector2 preferredValues = tmpText.GetPreferredValues(
            currentText,
            Mathf.Infinity,
            Mathf.Infinity
        );

        // For example, a preferred width of 187.3 plus 12 padding rounds up to 200; the floor of 1
        // keeps empty text from having zero size.
        textWidth = Mathf.Max(1f, Mathf.Ceil(preferredValues.x + horizontalPadding));
        textHeight = Mathf.Max(1f, Mathf.Ceil(preferredValues.y + verticalPadding));

        textRectTransform.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Horizontal,
            textWidth
        );

        textRectTransform.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Vertical,
            textHeight
        );

        // TMP иногда до первого mesh update даёт preferred width без части букв.
        // После обновления меша проверяем реальные bounds и расширяем RectTransform при необходимости.
        tmpText.ForceMeshUpdate(true, true);

        Bounds meshBounds = tmpText.textBounds;
        float measuredWidth = Mathf.Ceil(meshBounds.size.x + horizontalPadding);
        float measuredHeight = Mathf.Ceil(meshBounds.size.y + verticalPadding);

        if (measuredWidth > textWidth + 0.5f || measuredHeight > textHeight + 0.5f)
        {
            textWidth = Mathf.Max(textWidth, measuredWidth);
            textHeight = Mathf.Max(textHeight, measuredHeight);

            textRectTransform.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Horizontal,
                textWidth
            );

            textRectTransform.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Vertical,
                textHeight
            );

            tmpText.ForceMeshUpdate(true, true);
        }

        // The container width is re-read here because Update only refreshes it on drift.
        containerWidth = GetContainerWidth();
        UpdateCycleBounds();

        // UpdateTextDimensions passes false so the current scroll position survives a resize.
        if (resetPosition)
            ResetPosition(true);

        isCalculating = false;
    }

    private float GetContainerWidth()
    {
        if (containerRectTransform != null)
            return Mathf.Max(1f, containerRectTransform.rect.width);

        return Mathf.Max(1f, textRectTransform.rect.width);
    }

    private void UpdateCycleBounds()
    {
        // For example, a 300-wide container and 200-wide text give one pass of 500 units, taking
        // 10 s at 50 units per second.
        startX = containerWidth;
        endX = -textWidth;
    }

    private void ResetPosition(bool applyStartDelay)
    {
        UpdateCycleBounds();

        textRectTransform.anchoredPosition = new Vector2(startX, textRectTransform.anchoredPosition.y);

        // Cleared so a pending end delay cannot trigger a second reset.
        resetAfterDelay = false;

        if (applyStartDelay && startDelay > 0f)
        {
            isInDelay = true;
            delayTimer = startDelay;
        }
        else
        {
            isInDelay = false;
            delayTimer = 0f;
        }
    }

    public void Play()
    {
        isPlaying = true;
    }

    public void Pause()
    {
        isPlaying = false;
    }

    public void Stop()
    {
        Pause();
        // Position returns to startX with the start delay armed, so a later Play first waits
        // startDelay.
        ResetPosition(true);
    }

    public void Restart()
    {
        Stop();
        Play();
    }

    public void SetText(string newText)
    {
        originalText = newText ?? string.Empty;
        tmpText.text = originalText;
        // Measuring here applies the new size and start position immediately instead of waiting
        // for Update's next change check.
        CalculateTextDimensions(true);
    }

    public void UpdateTextDimensions()
    {
        CalculateTextDimensions(false);
    }
}
