using UnityEngine;
using UnityEngine.EventSystems;

namespace Vocalize.PackageEditor
{
public partial class VocalizePackageEditor : MonoBehaviour
{
    public Canvas canvas;

    internal sealed partial class FullTextInputPointerHandler
    {
        internal VocalizePackageEditor _editor;
    }

    public void OpenFromPath(string path)
    {
    }

    internal void OnFullTextDoubleClick() { }
    internal void SetTimelineDragCursor(bool active) { }
    internal void BeginPointerTimelineDrag(int lineIndex, int syllableIndex, TimelineSyllableDragMode mode, PointerEventData eventData, RectTransform rect) { }
    internal void EndDragSyllable(int lineIndex, int syllableIndex) { }
    internal bool ConsumeLastTimelineDragClick() => false;
    internal void BeginInlineSyllableEdit(int lineIndex, int syllableIndex, RectTransform rect) { }
    internal void SelectSyllable(int lineIndex, int syllableIndex, bool fromUser) { }
    internal bool ShouldApplyTimelineDrag(Vector2 pointerPosition) => true;
    internal void DragSyllableToPointer(int lineIndex, int syllableIndex, TimelineSyllableDragMode mode, PointerEventData eventData, RectTransform rect, float grabOffsetX) { }
}
}
