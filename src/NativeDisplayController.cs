using UnityEngine;

/// <summary>
/// Включение и скрытие дополнительных мониторов средствами Unity.
/// </summary>
public static class NativeDisplayController
{
    public static void ShowAllDisplaysUnity()
    {
        foreach (var display in Display.displays)
            display.Activate();
    }

    /// <summary>
    /// Unity cannot deactivate a display once activated, so every display but the main one shrinks to 1x1.
    /// </summary>
    public static void HideSecondDisplayUnity()
    {
        for (int i = 1; i < Display.displays.Length; i++)
            Display.displays[i].SetParams(1, 1, 0, 0);
    }
}
