/*
 * Uploads an mp3 as the multipart field "file" to the configured NeuroCreator URL and treats the
 * response body as lyrics. If the header is missing it prepends LrcLyrics.Header, so that
 * LrcLyrics.ReadFile accepts the tag, then saves the text into the file's lyrics tag through
 * TagLib. SendFile does not throw: every failure ends up in errorMessage. GetUserErrorMessage
 * turns that into localized text.
 */
using System;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Клиент сервиса NeuroCreator: отправляет mp3 на ApplicationData.NeuroCreatorUrl и записывает
/// полученный текст (LRC) в тег lyrics файла. errorMessage == null — успех.
/// </summary>
public class NeuroCreator
{
    /// <summary>
    /// Reset to null at the start of each SendFile call and left null on success.
    /// </summary>
    public string errorMessage;

    public async UniTask SendFile(string path)
    {
        errorMessage = null;
        string url = ApplicationData.NeuroCreatorUrl;
        if (string.IsNullOrEmpty(url))
        {
            errorMessage = "NeuroCreator address is not set";
            return;
        }

        try
        {
            // The file is read on the thread pool, so a large mp3 does not block the frame.
            byte[] data = await UniTask.RunOnThreadPool(() => File.ReadAllBytes(path));
            WWWForm form = new WWWForm();
            form.AddBinaryData("file", data, Path.GetFileName(path), "audio/mpeg");
            using (UnityWebRequest www = UnityWebRequest.Post(url, form))
            {
                await www.SendWebRequest().ToUniTask();
                // Ensures that the result check and the tag write run on the main thread.
                await UniTask.SwitchToMainThread();
                if (www.result != UnityWebRequest.Result.Success)
                {
                    errorMessage = www.error;
                    return;
                }

                string lyrics = www.downloadHandler.text;
                // An empty or whitespace-only body counts as failure, and the file is left
                // untouched.
                if (string.IsNullOrWhiteSpace(lyrics))
                {
                    errorMessage = "Empty response";
                    return;
                }
                // Без заголовка программа не узнает свой текст в теге
                if (!LrcLyrics.HasHeader(lyrics))
                    lyrics = LrcLyrics.Header + "\n" + lyrics;

                // Replaces whatever lyrics the tag already held.
                var file = TagLib.File.Create(path);
                file.Tag.Lyrics = lyrics;
                file.Save();
            }
        }
        catch (Exception ex)
        {
            // Read, network and tag-write exceptions all end up here as a plain message.
            errorMessage = ex.Message;
        }
    }

    public string GetUserErrorMessage()
    {
        if (errorMessage == null) return null;
        // A missing URL gets a settings hint instead of the raw internal message.
        if (string.IsNullOrEmpty(ApplicationData.NeuroCreatorUrl))
            return ApplicationData.ENGLISH ? "NeuroCreator service address is not set in the settings" : "В настройках не задан адрес сервиса NeuroCreator";
        return ApplicationData.ENGLISH
            ? "NeuroCreator could not create the lyrics: " + errorMessage
            : "NeuroCreator не смог создать текст песни: " + errorMessage;
    }
}
