/*
 * Lets the user drag a bar to split its parent area between two panels. On each drag event the
 * pointer is converted into the parent's local space. That position becomes a fraction of the
 * parent's height or width, clamped to 0.05–0.95. The fraction is written into the anchors of both
 * panels and of the bar, so the panels resize only through anchors.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(RectTransform), typeof(Image))]
public class CanvasDivider : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
{
    [Header("Canvas References")]
    [SerializeField] private RectTransform _topOrLeftCanvas;
    [SerializeField] private RectTransform _bottomOrRightCanvas;

    [Header("Resize Settings")]
    [SerializeField] private bool _isVertical = true;

    private RectTransform _rectTransform;
    /// <summary>
    /// Bar thickness in parent units, applied through sizeDelta on the axis where the bar's two
    /// anchors coincide.
    /// </summary>
    private float _dividerSize = 10f;
    private RectTransform _parentRect;
    private bool _isDragging;

    private void Awake()
    {
        _rectTransform = GetComponent<RectTransform>();
        _parentRect = _rectTransform.parent as RectTransform;
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        _isDragging = true;
    }

    public void OnDrag(PointerEventData eventData)
    {
        // Returns false when the pointer misses the parent's plane, and the layout is then left
        // unchanged.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _parentRect,
            eventData.position,
            eventData.pressEventCamera,
            out Vector2 localPoint))
        {
            float normalizedPosition;
            if (!_isVertical)
            {
                float width = _parentRect.rect.width;
                // Local points are measured from the parent's pivot, so adding half the width
                // gives 0..1 for a centred pivot. For width 800, x = 200 gives 600/800 = 0.75,
                // while x = -390 gives 0.0125 and is clamped up to 0.05 so neither panel
                // collapses.
                normalizedPosition = Mathf.Clamp(
                    (localPoint.x + width / 2f) / width,
                    0.05f,
                    0.95f
                );
                UpdateVerticalLayout(normalizedPosition);
            }
            else
            {
                float height = _parentRect.rect.height;
                normalizedPosition = Mathf.Clamp(
                    (localPoint.y + height / 2f) / height,
                    0.05f,
                    0.95f
                );
                UpdateHorizontalLayout(normalizedPosition);
            }
        }
    }

    private void UpdateVerticalLayout(float normalizedPosition)
    {
        // Настройка левого/верхнего канваса
        _topOrLeftCanvas.anchorMin = new Vector2(0f, 0f);
        _topOrLeftCanvas.anchorMax = new Vector2(normalizedPosition, 1f);

        // Настройка разделителя
        _rectTransform.anchorMin = new Vector2(normalizedPosition, 0f);
        _rectTransform.anchorMax = new Vector2(normalizedPosition, 1f);
        _rectTransform.anchoredPosition = Vector2.zero;
        // Equal x anchors make sizeDelta.x the absolute thickness, while 0 on y stretches the bar
        // exactly over the anchored height.
        _rectTransform.sizeDelta = new Vector2(_dividerSize, 0f); // Толщина разделителя

        // Настройка правого/нижнего канваса
        _bottomOrRightCanvas.anchorMin = new Vector2(normalizedPosition, 0f);
        _bottomOrRightCanvas.anchorMax = new Vector2(1f, 1f);
    }
    private void UpdateHorizontalLayout(float normalizedPosition)
    {
        // Настройка верхнего канваса
        _topOrLeftCanvas.anchorMin = new Vector2(0f, normalizedPosition);
        _topOrLeftCanvas.anchorMax = new Vector2(1f, 1f);

        // Настройка разделителя 
        _rectTransform.anchorMin = new Vector2(0f, normalizedPosition);
        _rectTransform.anchorMax = new Vector2(1f, normalizedPosition);
        _rectTransform.anchoredPosition = Vector2.zero;
        _rectTransform.sizeDelta = new Vector2(0f, _dividerSize); // Толщина разделителя

        // Настройка нижнего канваса
        _bottomOrRightCanvas.anchorMin = new Vector2(0f, 0f);
        _bottomOrRightCanvas.anchorMax = new Vector2(1f, normalizedPosition);
    }
    public void OnEndDrag(PointerEventData eventData)
    {
        _isDragging = false;
    }
}
