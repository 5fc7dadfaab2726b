/*
 * Builds a TextMeshPro font asset at runtime from a font file path. It returns null for a null or
 * empty path, and logs an error and returns null if the Font or the asset cannot be created.
 */
using UnityEngine;
using TMPro;

public static class FontLoader
{
    public static TMP_FontAsset LoadTTF(string fontPath)
    {
        if (string.IsNullOrEmpty(fontPath))
        {
            return null;
        }
        // Загружаем шрифт как Font объект
        Font dynamicFont = new Font(fontPath);
        if (dynamicFont == null)
        {
            Debug.LogError("Не удалось загрузить шрифт из " + fontPath);
            return null;
        }

        // Создаем TMP_FontAsset из Font объекта
        TMP_FontAsset tmpFontAsset = TMP_FontAsset.CreateFontAsset(dynamicFont);

        if (tmpFontAsset == null)
        {
            Debug.LogError("Не удалось создать TMP Font Asset из " + fontPath);
            return null;
        }

        return tmpFontAsset;
    }
}
