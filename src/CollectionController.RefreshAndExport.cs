/*
 * Refreshes web (type 1) and local-folder (type 2) karaoke playlists into their database tables,
 * and exports the whole track base to a semicolon-separated CSV file.
 * RefreshAllExternalPlaylistsAsync takes a snapshot of the matching playlists from
 * ApplicationData.globalKaraokeLists and awaits RefreshSinglePlaylistAsync for each one in turn.
 * It counts successes and failures, reports progress through ApplicationData.StringInfo, and after
 * the loop rebuilds the collection lookup and list view. ExportAllMusicBaseToCsv collects
 * deduplicated tracks on the main thread, then builds and writes the file on the thread pool with
 * CsvCell, GetExportFileName and GetExportExtension. The class also holds the collection table's
 * column widths, cursor hotspots and case-insensitive path-keyed caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Cysharp.Threading.Tasks;
using Debug = UnityEngine.Debug;
using FMODUnity;
using FontStyle = UnityEngine.FontStyle;
using Image = UnityEngine.UI.Image;
using TMPro;
using Toggle = UnityEngine.UIElements.Toggle;

using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.UIElements;
using static ApplicationData;
using Path = System.IO.Path;
using File = System.IO.File;

using Button = UnityEngine.UI.Button;
using Color = UnityEngine.Color;
using Object = UnityEngine.Object;
using ScaleMode = UnityEngine.ScaleMode;
using Slider = UnityEngine.UI.Slider;
using Cursor = UnityEngine.Cursor;
using static SQL;

public partial class CollectionController : MonoBehaviour
{
    /// <summary>
    /// Semi-transparent white for the table border at alpha 0.24; the column divider below uses the
    /// same white at a stronger 0.32.
    /// </summary>
    private static readonly UnityEngine.Color CollectionTableBorderColor = new UnityEngine.Color(1f, 1f, 1f, 0.24f);
    private static readonly UnityEngine.Color CollectionColumnDividerColor = new UnityEngine.Color(1f, 1f, 1f, 0.32f);
    
    /// <summary>
    /// Returns true only when a type 1 or type 2 playlist was reloaded from its table. It returns
    /// false for null input, any other type, an empty server reply, a missing folder or any caught
    /// exception, and no exception escapes to the caller.
    /// </summary>
    private async UniTask<bool> RefreshSinglePlaylistAsync(Playlist playlist)
    {
        // Checked before tableName is read, so the catch blocks below never see a null
        // playlistInfo.
        if (playlist == null || playlist.playlistInfo == null)
        {
            return false;
        }

        string tableName = playlist.playlistInfo.Name;
        int playlistType = playlist.playlistInfo.Type;

        try
        {
            // type 1 = web
            if (playlistType == 1)
            {
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"[{tableName}] Authenticating and loading web collection..."
                    : $"[{tableName}] Авторизация и загрузка web коллекции...";

                // The server data goes into a separate temporary Playlist built from the stored
                // URL and credentials, so the local playlist stays untouched until the reply has
                // been checked.
                Playlist remotePlaylist = new Playlist(
                    playlist.playlistInfo.Url,
                    playlist.playlistInfo.Login,
                    playlist.playlistInfo.Password,
                    "_playlist");

                await remotePlaylist.LoginAndLoadDataAsync();

                // An empty reply counts as a failure and returns before synchronization runs, so
                // the local table is never synchronized against an empty list.
                if (remotePlaylist?.list == null || remotePlaylist.list.Count == 0)
                {
                    Debug.LogWarning($"[{tableName}] Пустой/некорректный ответ web-плейлиста. Локальная база сохранена.");
                    ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                        ? $"[{tableName}] Empty or invalid server response. Local playlist preserved"
                        : $"[{tableName}] Пустой или ошибочный ответ сервера. Локальный плейлист сохранён";
                    return false;
                }

                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"[{tableName}] Synchronizing web collection..."
                    : $"[{tableName}] Синхронизация web коллекции...";

                // After syncing, the tracks are read back from the table, so the in-memory list
                // mirrors the database rather than the raw server list.
                await PlaylistStatic.SynchronizeWebPlaylist(tableName, remotePlaylist.list);

                var refreshedTracks = await PlaylistStatic.GetTracksAsync(tableName);

                if (refreshedTracks == null)
                {
                    // This throw lands in the generic catch, which reports an error and returns
                    // false; playlist.list has not been cleared yet at this point, so it keeps its
                    // old contents.
                    throw new InvalidOperationException($"Не удалось прочитать обновлённую web-коллекцию '{tableName}'");
                }

                // Clear plus AddRange refills the existing List instance, so any other holder of
                // playlist.list sees the new tracks.
                playlist.list.Clear();

                playlist.list.AddRange(refreshedTracks);
                MarkCollectionLookupDirty();

                // The list view is rebuilt here only when the refreshed playlist is the one on
                // screen; the batch method rebuilds once after its loop anyway.
                if (_currentCollection == playlist)
                {
                    InitializeListViewCollection();
                }

                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"[{tableName}] Web collection updated"
                    : $"[{tableName}] Web коллекция обновлена";

                return true;
            }

            // type 2 = local
            if (playlistType == 2)
            {
                // For local playlists the Url field holds the folder to scan.
                string localPath = playlist.playlistInfo.Url;

                if (string.IsNullOrWhiteSpace(localPath) || !Directory.Exists(localPath))
                {
                    ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                        ? $"[{tableName}] Local base folder not found"
                        : $"[{tableName}] Папка локальной базы не найдена";
                    return false;
                }

                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"[{tableName}] Scaning local base..."
                    : $"[{tableName}] Сканирование локальной базы...";

                // The folder scan and track conversion run off the main thread; the switch back
                // comes before StringInfo is touched again.
                await UniTask.SwitchToThreadPool();

                var localFiles = collectionController.FindAllKfnFiles(localPath);
                var localTracks = PlaylistStatic.ToTrackList(localFiles);

                await UniTask.SwitchToMainThread();

                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"[{tableName}] Overwriting local database..."
                    : $"[{tableName}] Перезапись локальной базы...";

                // The table is replaced wholesale, cleared first and then filled from the scan, so
                // rows for files no longer in the folder disappear.
                await PlaylistStatic.ClearTable(tableName);
                await PlaylistStatic.AddTracks(tableName, localTracks);

                var refreshedTracks = await PlaylistStatic.GetTracksAsync(tableName);

                playlist.list.Clear();

                // Unlike the web branch, a null read-back here leaves the list empty instead of
                // throwing.
                if (refreshedTracks != null)
                {
                    playlist.list.AddRange(refreshedTracks);
                }

                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"[{tableName}] Local base updated"
                    : $"[{tableName}] Локальная база обновлена";

                return true;
            }

            // Any other playlist type is left alone and reported as not refreshed.
            return false;
        }
        catch (InvalidDataException ex)
        {
            // An InvalidDataException gets its own message: in English a fixed notice, otherwise
            // the exception's own message text.
            Debug.LogWarning($"Обновление web-плейлиста '{tableName}' отменено: {ex.Message}");
            if (ApplicationData.StringInfo != null)
            {
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"[{tableName}] Unsafe server response. Local playlist preserved"
                    : ex.Message;
            }
            return false;
        }
        catch (Exception ex)
        {
            Debug.LogError($"Ошибка обновления плейлиста '{tableName}': {ex}");

            // A failed folder scan lands here on the thread pool; the message goes out on the main thread.
            await UniTask.SwitchToMainThread();
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                ? $"[{tableName}] Error updating"
                : $"[{tableName}] Ошибка обновления";

            return false;
        }
    }
    /// <summary>
    /// Starts the refresh without awaiting it, so the caller returns at once.
    /// </summary>
    public void RefreshAllExternalPlaylists()
    {
        RefreshAllExternalPlaylistsAsync().Forget();
    }

    public async UniTask RefreshAllExternalPlaylistsAsync()
    {
        // A second call while a batch is running only reports and returns, and leaves the flag
        // untouched.
        if (_isUpdatingAllPlaylists)
        {
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                ? "Update is already in progress"
                : "Обновление уже выполняется";
            return;
        }

        // The flag is reset in the finally block, so it clears after the empty-list early return
        // and after exceptions too.
        _isUpdatingAllPlaylists = true;

        try
        {
            // ToList takes a snapshot, so changes to globalKaraokeLists during the awaits below
            // don't affect the loop.
            var playlistsToRefresh = ApplicationData.globalKaraokeLists
                .Where(x => x?.playlistInfo != null &&
                            (x.playlistInfo.Type == 1 || x.playlistInfo.Type == 2))
                .ToList();

            if (playlistsToRefresh.Count == 0)
            {
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? "No playlists to update"
                    : "Нет плейлистов для обновления";
                return;
            }

            int total = playlistsToRefresh.Count;
            int successCount = 0;
            int failCount = 0;
            List<Playlist> updatedWebPlaylists = new List<Playlist>();

            // Playlists are refreshed one at a time, each awaited before the next starts. For
            // example, with three playlists where the second fails, the final message reads ok 2,
            // errors 1, total 3.
            for (int i = 0; i < total; i++)
            {
                var playlist = playlistsToRefresh[i];
                string tableName = playlist.playlistInfo.Name;

                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"Updating playlists {i + 1}/{total}: {tableName}"
                    : $"Обновление плейлистов {i + 1}/{total}: {tableName}";

                bool success = await RefreshSinglePlaylistAsync(playlist);

                if (success)
                {
                    successCount++;
                    
                    // Only web playlists are collected for the missing-track download step after
                    // the loop.
                    if (playlist.playlistInfo.Type == 1)
                    {
                        updatedWebPlaylists.Add(playlist);
                    }
                }
                else
                {
                    failCount++;
                }

                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"Playlist {i + 1}/{total} processed: {tableName} | ok: {successCount}, errors: {failCount}"
                    : $"Плейлист {i + 1}/{total} обработан: {tableName} | ok: {successCount}, ошибок: {failCount}";
            }

            // The lookup is marked dirty and the view rebuilt once after all playlists, even when
            // every refresh failed.
            collectionController.MarkCollectionLookupDirty();
            collectionController.InitializeListViewCollection();
            
            // Downloads start only when the DownloadWebPlaylist setting is on.
            // StartDownloadMissingWebTracks is called once per successfully refreshed web playlist
            // and is not awaited here.
            if (ApplicationData.DownloadWebPlaylist)
            {
                foreach (var webPlaylist in updatedWebPlaylists)
                {
                    StartDownloadMissingWebTracks(webPlaylist);
                }
            }

            ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                ? $"Update completed. Successful: {successCount}, Errors: {failCount}, Total: {total}"
                : $"Обновление коллекций завершено. Успешно: {successCount}, ошибок: {failCount}, всего: {total}";
        }
        finally
        {
            _isUpdatingAllPlaylists = false;
        }
    }
    
    /// <summary>
    /// async void: callers can't await it, and errors are handled by its own catch.
    /// </summary>
    public async void ExportAllMusicBaseToCsv()
    {
        // Declared outside the try so the error log can include the path; it stays empty if the
        // failure happens before the path is built.
        string exportPath = "";

        try
        {
            if (ApplicationData.StringInfo != null)
            {
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? "Exporting track list..."
                    : "Экспорт списка треков...";
            }

            // A null or blank folder is treated as a cancelled dialog.
            string exportFolder = await FilePickerQuAn.OpenFolderDialogAsync("kfn");

            if (string.IsNullOrWhiteSpace(exportFolder))
            {
                if (ApplicationData.StringInfo != null)
                {
                    ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                        ? "Export canceled"
                        : "Экспорт отменён";
                }

                return;
            }

            // The file name carries the local time down to the second in yyyy-MM-dd_HH-mm-ss form.
            exportPath = Path.Combine(
                exportFolder,
                "music_base_export_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".csv");

            // Данные собираем в главном потоке, потому что читают UI-модель приложения.
            var tracks = CollectAllMusicBaseTracksForExport();

            // Запись уже в фоновом потоке: запись на диск не должна блокировать интерфейс.
            await UniTask.SwitchToThreadPool();

            var content = new StringBuilder();

            // Three header columns, matching the three cells written per row. The delimiter is
            // ';', which is why CsvCell quotes any value that contains one.
            content.AppendLine("Имя файла;Адрес пути;Расширение");

            foreach (var track in tracks)
            {
                // Null fields become empty strings before the name and extension are derived.
                var trackName = track.trackName ?? "";
                var path = track.path ?? "";

                var fileName = GetExportFileName(trackName, path);
                var extension = GetExportExtension(trackName, path);

                content.Append(CsvCell(fileName)).Append(';');
                content.Append(CsvCell(path)).Append(';');
                content.Append(CsvCell(extension));
                content.AppendLine();
            }

            // UTF8Encoding(true) writes a UTF-8 byte order mark at the start of the file.
            File.WriteAllText(
                exportPath,
                content.ToString(),
                new UTF8Encoding(true));

            // Back on the main thread before touching StringInfo.
            await UniTask.SwitchToMainThread();

            if (ApplicationData.StringInfo != null)
            {
                ApplicationData.StringInfo.text =
                    "Экспорт списка треков: " + exportPath;
            }

            Debug.Log("Exported music base CSV: " + exportPath);
        }
        catch (Exception ex)
        {
            // The failure may have happened on the thread pool during the write, so the code
            // switches back before updating the UI.
            await UniTask.SwitchToMainThread();

            if (ApplicationData.StringInfo != null)
            {
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? "Track list export failed: " + ex.Message
                    : "Ошибка экспорта списка треков: " + ex.Message;
            }

            Debug.LogError("ExportAllMusicBaseToCsv error. Path: " + exportPath + "\n" + ex);
        }
    }
    
    /// <summary>
    /// Gathers the all-tracks collection first, then each global playlist. Blank paths are skipped,
    /// and the first occurrence of a path wins with case ignored: "C:\A.kfn" followed later by
    /// "c:\a.kfn" keeps only the first.
    /// </summary>
    private List<(string trackName, string path, string date)> CollectAllMusicBaseTracksForExport()
    {
        var result = new List<(string trackName, string path, string date)>();
        var usedPaths = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);

        void AddTracksFromPlaylist(Playlist playlist)
        {
            if (playlist?.list == null)
            {
                return;
            }

            foreach (var track in playlist.list)
            {
                var path = track.path ?? "";

                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                // HashSet.Add returns false for a path already seen, which drops the duplicate.
                if (!usedPaths.Add(path))
                {
                    continue;
                }

                result.Add(track);
            }
        }

        // Главная "ВСЕ" коллекция.
        AddTracksFromPlaylist(_allTracksCollection);

        // Остальные пользовательские коллекции.
        if (ApplicationData.globalKaraokeLists != null)
        {
            foreach (var playlist in ApplicationData.globalKaraokeLists)
            {
                AddTracksFromPlaylist(playlist);
            }
        }

        return result;
    }

    /// <summary>
    /// Quotes a value only when it contains a quote, a semicolon or a line break, and doubles any
    /// inner quotes: a"b;c becomes "a""b;c". Null becomes an empty cell.
    /// </summary>
    private static string CsvCell(string value)
    {
        if (value == null)
        {
            value = "";
        }

        bool needQuotes =
            value.Contains('"') ||
            value.Contains(';') ||
            value.Contains('\n') ||
            value.Contains('\r');

        if (!needQuotes)
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Web tracks take their name from trackName, since the path is a URL. Local tracks take it
    /// from the file path and fall back to trackName. For example, D:\Songs\Song.kfn gives Song.
    /// </summary>
    private static string GetExportFileName(string trackName, string path)
    {
        if (trackName == null)
        {
            trackName = "";
        }

        if (path == null)
        {
            path = "";
        }

        if (IsExportWebPath(path))
        {
            if (!string.IsNullOrWhiteSpace(trackName))
            {
                // Guarded like the local branch below: a name the runtime rejects as a path stays as is.
                try { return Path.GetFileNameWithoutExtension(trackName); } catch { }
            }

            return trackName;
        }

        // Для локальных треков предпочитаем реальное имя файла:
        // "Path.GetFileNameWithoutExtension(path)".
        try
        {
            // A path ending in a separator yields an empty name here, which falls through to the
            // trackName fallback.
            string fileName = Path.GetFileNameWithoutExtension(path);

            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }

        }
        catch
        {
            // Игнорируем проблемные/битые пути,
            // ниже есть резервный вариант через trackName.
        }

        // Резервный вариант через имя трека.
        return Path.GetFileNameWithoutExtension(trackName);
    }

    /// <summary>
    /// Returns the extension in upper case without its dot, such as MP3 for song.mp3. Web tracks
    /// read it from trackName and default to KFN when there is none. Local tracks try the path,
    /// then trackName, and return an empty string if both throw.
    /// </summary>
    private static string GetExportExtension(string trackName, string path)
    {
        if (trackName == null)
        {
            trackName = "";
        }

        if (path == null)
        {
            path = "";
        }

        if (IsExportWebPath(path))
        {
            string webExtension = "";

            try
            {
                webExtension = Path.GetExtension(trackName)
                    .TrimStart('.')
                    .ToUpperInvariant();
            }
            catch
            {
                webExtension = "";
            }

            return string.IsNullOrWhiteSpace(webExtension)
                ? "KFN"
                : webExtension;
        }

        try
        {
            // Path.GetExtension returns an empty string when there is no extension, which falls
            // through to the trackName attempt.
            string extension = Path.GetExtension(path)
                .TrimStart('.')
                .ToUpperInvariant();

            if (!string.IsNullOrWhiteSpace(extension))
            {
                return extension;
            }
        }
        catch
        {
            // Если путь битый, ниже попробуем определить расширение по имени трека.
        }

        try
        {
            return Path.GetExtension(trackName)
                .TrimStart('.')
                .ToUpperInvariant();
        }
        catch
        {
            return "";
        }
    }

    private static bool IsExportWebPath(string path)
    {
        return !string.IsNullOrWhiteSpace(path) &&
               (path.StartsWith(
                    "http://",
                    StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(
                    "https://",
                    StringComparison.OrdinalIgnoreCase));
    }
    
    /// <summary>
    /// Rows are four-field tuples of name, path, created and teamName, in a different shape from
    /// the three-field tuples used by the export.
    /// </summary>
    public List<(string name, string path, string created, string teamName)> _allTracksPlaylist = new List<(string name, string path, string created, string teamName)>();
    public List<(string name, string path, string created, string teamName)> _allTracksOrder = new List<(string name, string path, string created, string teamName)>();
    private bool _collectionSortAscending = true;
    /// <summary>
    /// Starting column widths for the collection table; the name and source columns start equal and
    /// widest.
    /// </summary>
    private float _collectionNameColumnWidth = 360f;
    private float _collectionSourceColumnWidth = 360f;
    private float _collectionTypeColumnWidth = 70f;
    private float _collectionOnlineColumnWidth = 80f;
    private float _collectionContentColumnWidth = 86f;
    private float _collectionFavouriteColumnWidth = 46f;
    /// <summary>
    /// Private but serialized, so each hotspot can be set per instance in the Inspector; all three
    /// default to (8, 8).
    /// </summary>
    [SerializeField]
    private Vector2 collectionColumnResizeCursorHotspot = new Vector2(8f, 8f);

    [SerializeField]
    private Vector2 collectionWaitCursorHotspot = new Vector2(8f, 8f);

    [SerializeField]
    private Vector2 collectionForbiddenCursorHotspot = new Vector2(8f, 8f);
    /// <summary>
    /// All path-keyed collections here use OrdinalIgnoreCase, so paths that differ only in letter
    /// case share one entry.
    /// </summary>
    private readonly Dictionary<string, string> _onlineCollectionNameByPath =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, string> _downloadedOnlineCollectionNameByPath =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<string> _favouritePathSet =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, string> _trackTypeCacheByPath =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<string, bool> _mp3VocalizeLyricsCacheByPath =
        new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the same paths as the lyrics cache above, holding a string stamp for each cached
    /// path.
    /// </summary>
    private readonly Dictionary<string, string> _mp3VocalizeLyricsCacheStampByPath =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<string> _neuroCreatorProcessingPaths =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<string> _downloadProcessingPaths =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private readonly Dictionary<Label, Coroutine> _collectionBusyRotationsByLabel =
        new Dictionary<Label, Coroutine>();

    private bool _onlineCollectionLookupDirty = true;
    private bool _favouriteLookupDirty = true;
    private float uiScale = 1f;
    private string downloadedFilePath = "";
    public string errorMessage = "";
    private int _playlistDragFromIndex = -1;
    [Serializable]
    private class ErrorResponse
    {
        public string error;
    }
    private readonly Queue<Playlist> _pendingWebDownloadPlaylists = new Queue<Playlist>();
}
