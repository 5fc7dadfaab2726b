/*
 * Appends one tab-separated line per track start (local time and file path) to playlog.txt in
 * persistentDataPath. It posts the whole log, with the device id, to the statistics URL. After a
 * successful post only the prefix that was sent is cut off: if 120 characters were sent and 40
 * more were appended meanwhile, those 40 stay.
 */
using System;
using System.Globalization;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Журнал запусков треков (файл в persistentDataPath) и его отправка на адрес статистики.
/// </summary>
public class PlayLogManager
{
    /// <summary>
    /// One shared instance, created on first access to the class.
    /// </summary>
    public static PlayLogManager Instance { get; } = new PlayLogManager();

    private static string LogPath => Path.Combine(Application.persistentDataPath, "playlog.txt");

    public void AddStart(string path)
    {
        // The timestamp uses the invariant culture in yyyy-MM-dd HH:mm:ss form, followed by a tab
        // and the path.
        File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + path + "\n");
    }

    // Без адреса журнал копится до следующего запуска
    public void SendAllStatisticToServer()
    {
        if (string.IsNullOrEmpty(ApplicationData.StatisticsUrl)) return;
        // Fire and forget: the caller does not wait for the upload.
        SendAsync(ApplicationData.StatisticsUrl).Forget();
    }

    private async UniTask SendAsync(string url)
    {
        if (!File.Exists(LogPath)) return;
        string log = File.ReadAllText(LogPath);
        // A missing or empty log sends nothing.
        if (log.Length == 0) return;

        WWWForm form = new WWWForm();
        form.AddField("device_id", SystemInfoHelper.GetDeviceUniqueID());
        form.AddField("log", log);
        using (UnityWebRequest www = UnityWebRequest.Post(url, form))
        {
            await www.SendWebRequest().ToUniTask();
            await UniTask.SwitchToMainThread();
            if (www.result != UnityWebRequest.Result.Success)
            {
                // On failure the log is kept in full for the next attempt.
                Debug.LogWarning("Statistics not sent: " + www.error);
                return;
            }
        }
        // Удаляем только отправленное: запуски за время отправки остаются
        File.WriteAllText(LogPath, File.ReadAllText(LogPath).Substring(log.Length));
    }
}
