using System;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using Renci.SshNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static SQL;

/// <summary>
/// Форма добавления внешней коллекции: web (HTTP, вход на сервер коллекции) или SFTP (файлы папки на
/// сервере копируются в локальную папку, которая становится локальной коллекцией).
/// </summary>
public class AddExtCollectionFromPrefab : MonoBehaviour
{
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text hintText;
    [SerializeField] private TMP_InputField nameInput;
    [SerializeField] private TMP_InputField urlInput;
    [SerializeField] private TMP_InputField loginInput;
    [SerializeField] private TMP_InputField passwordInput;
    [SerializeField] private Button confirmButton;
    [SerializeField] private Button cancelButton;

    private void Awake()
    {
        cancelButton.onClick.AddListener(() => Destroy(gameObject));
    }

    public void SetupForFTP()
    {
        titleText.text = ApplicationData.ENGLISH ? "Add SFTP collection" : "Добавить SFTP-коллекцию";
        hintText.text = ApplicationData.ENGLISH
            ? "Address: sftp://host:port/folder (the folder's full path on the server; port 22 if omitted)"
            : "Адрес: sftp://сервер:порт/папка (полный путь папки на сервере; без порта — 22)";
        confirmButton.onClick.AddListener(() => AddSftpAsync().Forget());
    }

    public void SetupForHTTP()
    {
        titleText.text = ApplicationData.ENGLISH ? "Add web collection" : "Добавить web-коллекцию";
        hintText.text = ApplicationData.ENGLISH
            ? "Address: http(s)://server/collection; an empty name takes the server's name"
            : "Адрес: http(s)://сервер/коллекция; без имени берётся имя с сервера";
        confirmButton.onClick.AddListener(() => AddHttpAsync().Forget());
    }

    private async UniTask AddHttpAsync()
    {
        string url = urlInput.text.Trim();
        if (string.IsNullOrEmpty(url))
        {
            CollectionController.SetStatus("Enter the collection's address", "Введите адрес коллекции");
            return;
        }

        CollectionController.SetStatus("Connecting to the web collection...", "Подключение к web-коллекции...");
        var playlist = new Playlist(url, loginInput.text, passwordInput.text, nameInput.text.Trim());
        // При ошибке входа LoginAndLoadDataAsync сам пишет причину в строку состояния и оставляет list = null
        await playlist.LoginAndLoadDataAsync();
        await UniTask.SwitchToMainThread();
        if (playlist.list == null || playlist.list.Count == 0)
            return;

        if (!await RegisterAsync(playlist))
            return;
        CollectionController.SetStatus($"[{playlist.playlistInfo.Name}] Web collection added: {playlist.list.Count}",
            $"[{playlist.playlistInfo.Name}] Web-коллекция добавлена: {playlist.list.Count}");
        ApplicationData.collectionController.StartDownloadMissingWebTracks(playlist);
        Destroy(gameObject);
    }

    private async UniTask AddSftpAsync()
    {
        string name = nameInput.text.Trim();
        string address = urlInput.text.Trim();
        if (string.IsNullOrEmpty(name) ||
            !Uri.TryCreate(address.Contains("://") ? address : "sftp://" + address, UriKind.Absolute, out Uri uri))
        {
            CollectionController.SetStatus("Enter the collection's name and address", "Введите имя и адрес коллекции");
            return;
        }

        string login = loginInput.text, password = passwordInput.text;
        string localFolder = Path.Combine(Application.persistentDataPath, "SFTP", name);
        CollectionController.SetStatus($"[{name}] Connecting to {uri.Host}...", $"[{name}] Подключение к {uri.Host}...");
        try
        {
            // Сеть и диск — в пуле потоков; строку состояния трогаем только из главного потока
            await UniTask.SwitchToThreadPool();
            using (var client = new SftpClient(uri.Host, uri.Port > 0 ? uri.Port : 22, login, password))
            {
                await client.ConnectAsync(default);
                var files = client.ListDirectory(Uri.UnescapeDataString(uri.AbsolutePath))
                    .Where(f => f.IsRegularFile && !f.Name.StartsWith("._") &&
                                CollectionController.SupportedTrackExtensions.Contains(Path.GetExtension(f.Name).ToLowerInvariant()))
                    .ToList();
                Directory.CreateDirectory(localFolder);
                for (int i = 0; i < files.Count; i++)
                {
                    string status = $"[{name}] {i + 1}/{files.Count} {files[i].Name}";
                    using (var output = File.Create(Path.Combine(localFolder, files[i].Name)))
                        await SftpClientExtensions.DownloadFileAsync(client, files[i].FullName, output,
                            progress => ShowProgressAsync(status, progress).Forget());
                }
            }
            await UniTask.SwitchToMainThread();
        }
        catch (Exception ex)
        {
            await UniTask.SwitchToMainThread();
            Debug.LogError($"SFTP collection '{name}': {ex}");
            CollectionController.SetStatus($"[{name}] SFTP error: {ex.Message}", $"[{name}] Ошибка SFTP: {ex.Message}");
            return;
        }

        // Локальная коллекция папки (тип 2): RefreshAllExternalPlaylists пересканирует её
        var playlist = new Playlist(name, localFolder);
        if (!await RegisterAsync(playlist))
            return;
        CollectionController.SetStatus($"[{name}] SFTP collection added: {playlist.list.Count}", $"[{name}] SFTP-коллекция добавлена: {playlist.list.Count}");
        Destroy(gameObject);
    }

    private static async UniTaskVoid ShowProgressAsync(string status, float progress)
    {
        await UniTask.SwitchToMainThread();
        if (ApplicationData.StringInfo != null)
            ApplicationData.StringInfo.text = $"{status}: {progress * 100:0}%";
    }

    /// <summary>
    /// Таблица и строка PlaylistsInfo, затем вкладка. complete остаётся false, если коллекция с таким
    /// именем уже есть.
    /// </summary>
    private async UniTask<bool> RegisterAsync(Playlist playlist)
    {
        await UniTask.WaitUntil(() => !SQL.isBusy && !PlaylistsInfo.isBusy);
        await playlist.InitializePlaylistAsync();
        if (!playlist.complete)
        {
            CollectionController.SetStatus($"A collection named '{playlist.playlistInfo.Name}' already exists",
                $"Коллекция с именем '{playlist.playlistInfo.Name}' уже есть");
            return false;
        }

        ApplicationData.globalKaraokeLists.Add(playlist);
        ApplicationData.collectionController.MarkCollectionLookupDirty();
        ApplicationData.collectionController.RefreshCollectionTabs();
        return true;
    }
}
