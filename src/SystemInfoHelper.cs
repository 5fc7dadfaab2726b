using UnityEngine;

/// <summary>
/// Сведения об устройстве для авторизации web-коллекций.
/// </summary>
public static class SystemInfoHelper
{
    public static string GetDeviceUniqueID()
    {
        return SystemInfo.deviceUniqueIdentifier;
    }

    public static string GetSystemSummary()
    {
        return $"{SystemInfo.operatingSystem}; {SystemInfo.processorType}; {SystemInfo.systemMemorySize} MB";
    }
}
