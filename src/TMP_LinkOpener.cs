/*
 * Opens the URL stored as the link ID of whichever TMP link is clicked on this object's text,
 * hit-testing the pointer position with the camera that received the press.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class TMP_LinkOpener : MonoBehaviour, IPointerClickHandler
{
    private TMP_Text text;

    private void Awake()
    {
        text = GetComponent<TMP_Text>();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        int linkIndex = TMP_TextUtilities.FindIntersectingLink(
            text,
            eventData.position,
            eventData.pressEventCamera
        );

        if (linkIndex != -1)
        {
            TMP_LinkInfo linkInfo = text.textInfo.linkInfo[linkIndex];
            Application.OpenURL(linkInfo.GetLinkID());
        }
    }
}
