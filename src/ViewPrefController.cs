/*
 * Registers itself in ApplicationData and turns the GLOW_ON keyword on or off in the font material
 * of each listed karaoke text. Entries that are unassigned or destroyed are skipped.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Настройки вида караоке-строк: свечение (ключевое слово GLOW_ON материала текста).
/// </summary>
public class ViewPrefController : MonoBehaviour
{
    [SerializeField] private List<TMP_Text> karaokeTexts = new List<TMP_Text>();

    void Awake()
    {
        ApplicationData.viewPrefController = this;
    }

    public void ApplyGlowToAllTexts()
    {
        foreach (var text in karaokeTexts)
            if (text) text.fontMaterial.EnableKeyword("GLOW_ON");
    }

    public void DisableGlowOnAllTexts()
    {
        foreach (var text in karaokeTexts)
            if (text) text.fontMaterial.DisableKeyword("GLOW_ON");
    }
}
