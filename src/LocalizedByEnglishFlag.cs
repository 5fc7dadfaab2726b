/*
 * Switches a label between an English string and its original text whenever
 * ApplicationData.ENGLISH changes. The original is captured from the first text target found and
 * kept in a serialized field. Apply writes the chosen string back to that same target, and Update
 * polls the flag every frame, reapplying only on a change. ExecuteAlways makes the callbacks run
 * in the editor too, where Awake and OnEnable cache but skip Apply.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[ExecuteAlways]
public class LocalizedByEnglishFlag : MonoBehaviour
{
    [SerializeField] private bool applyOnAwake = true;
    [SerializeField] private bool applyOnEnable = true;

    [TextArea]
    [SerializeField] private string englishText;

    [TextArea]
    [SerializeField] private string defaultTextCached;

    /// <summary>
    /// Reads the flag when the component is constructed, so a later change is what triggers Apply
    /// in Update.
    /// </summary>
    private bool lastEnglishFlag = ApplicationData.ENGLISH;

    private TMP_Text tmpText;
    private Text uiText;
    private Button button;

    private void Awake()
    {
        CacheTargets();

        if (string.IsNullOrEmpty(defaultTextCached))
            CacheDefaultText();

        if (Application.isPlaying && applyOnAwake)
            Apply();
    }
    private void Update()
    {
        if(ApplicationData.ENGLISH != lastEnglishFlag)
        {
            lastEnglishFlag = ApplicationData.ENGLISH;
            Apply();
        }
    }
    private void OnEnable()
    {
        CacheTargets();

        if (string.IsNullOrEmpty(defaultTextCached))
            CacheDefaultText();

        if (Application.isPlaying && applyOnEnable)
            Apply();
    }

    [ContextMenu("Apply")]
    public void Apply()
    {
        CacheTargets();

        SetText(ApplicationData.ENGLISH ? englishText : defaultTextCached);
    }

    [ContextMenu("Cache Default Text")]
    public void CacheDefaultText()
    {
        CacheTargets();
        defaultTextCached = GetCurrentText();
    }

    private void CacheTargets()
    {
        if (tmpText == null)
            tmpText = GetComponent<TMP_Text>();

        if (uiText == null)
            uiText = GetComponent<Text>();

        if (button == null)
            button = GetComponent<Button>();
    }

    /// <summary>
    /// Lookup order is the own TMP_Text, then the own Text, then a TMP_Text or Text among the
    /// button's children including inactive ones. SetText uses the same order, so it writes where
    /// the text was read.
    /// </summary>
    private string GetCurrentText()
    {
        if (tmpText != null)
            return tmpText.text;

        if (uiText != null)
            return uiText.text;

        if (button != null)
        {
            var tmp = button.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null)
                return tmp.text;

            var ui = button.GetComponentInChildren<Text>(true);
            if (ui != null)
                return ui.text;
        }

        return string.Empty;
    }

    private void SetText(string value)
    {
        if (tmpText != null)
        {
            tmpText.text = value;
            return;
        }

        if (uiText != null)
        {
            uiText.text = value;
            return;
        }

        if (button != null)
        {
            var tmp = button.GetComponentInChildren<TMP_Text>(true);
            if (tmp != null)
            {
                tmp.text = value;
                return;
            }

            var ui = button.GetComponentInChildren<Text>(true);
            if (ui != null)
            {
                ui.text = value;
            }
        }
    }
}
