/*
 * Opens the shown TextMeshPro text as a URL through Application.OpenURL when it is clicked,
 * ignoring empty text.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

[RequireComponent(typeof(TMP_Text))]
public class ClickTMPToOpenURL : MonoBehaviour, IPointerClickHandler
{
    private TMP_Text _text;

    void Awake()
    {
        _text = GetComponent<TMP_Text>();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (!string.IsNullOrEmpty(_text.text))
        {
            Application.OpenURL(_text.text);
        }
    }
}
