/*
 * Keeps the controller's track lists and their list views in step. It removes entries from the
 * collection, the queue (_allTracksPlaylist) and the order list (_allTracksOrder), and it adds
 * queued or ordered tracks while repainting the count buttons. It also filters the current
 * collection on a background thread, scans folders for media files, creates SQLite tables and
 * removes duplicate rows from them, and downloads web playlist tracks one at a time. A search
 * result is applied only if the caller's version still equals _collectionSearchVersion and the
 * same collection is still shown. Web downloads go through a FIFO of playlists drained by a single
 * runner, guarded by _downloadQueueRunning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Cysharp.Threading.Tasks;
using Mono.Data.Sqlite;
using MyBox;
using NKStudio;
using static SQL;
using Color = UnityEngine.Color;
using Image = UnityEngine.UIElements.Image;
using Application = UnityEngine.Application;
using Direction = UnityEngine.UIElements.Direction;
using MathNet.Numerics;
using Button = UnityEngine.UIElements.Button;
using Debug = UnityEngine.Debug;
using Label = UnityEngine.UIElements.Label;
using ListView = UnityEngine.UIElements.ListView;
using Object = UnityEngine.Object;
using Path = System.IO.Path;
using SortDirection = UnityEngine.UIElements.SortDirection;


public partial class CollectionController : MonoBehaviour
{
    /// <summary>
    /// Puts the label back to identity rotation and finds a child Label named BusyRotatorLabelName,
    /// which it resets and detaches from the hierarchy; a null label does nothing.
    /// </summary>
    private void SmoothRotateStop(Label label)
    {
        if (label == null) return;

        label.transform.rotation = Quaternion.identity;

        // Q searches the label and its descendants and returns null when nothing matches, so a
        // label without a rotator is only reset.
        var rotator = label.Q<Label>(BusyRotatorLabelName);
        if (rotator != null)
        {
            rotator.transform.rotation = Quaternion.identity;
            rotator.RemoveFromHierarchy();
        }
    }
    /// <summary>
    /// Shows the file in the OS file manager. A null or empty path throws ArgumentException, and a
    /// path that does not exist opens a localized dialog and returns without starting a process.
    /// </summary>
    public void OpenFolderAndSelectFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
            throw new ArgumentException("File path cannot be empty or null.", nameof(filePath));

        // Both slash kinds become the platform separator before resolving, so on Windows
        // "C:/music\\a.kfn" becomes "C:\\music\\a.kfn".
        string fullPath = Path.GetFullPath(filePath.Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar));

        
        if (!File.Exists(fullPath))
        {
            
            GameObject alert = Instantiate(dialogPrefab, dialogTransform);
            if (ApplicationData.ENGLISH)
                alert.GetComponent<Dialog>()
                    .Setup("Attention!", "File not found",
                        2);
            else
                alert.GetComponent<Dialog>()
                    .Setup("Внимание!", "Файл не найден",
                        2);
            return;
        }

        // Only the Linux branch uses this folder, and it opens the folder without selecting the
        // file.
        string folderPath = Path.GetDirectoryName(fullPath);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Explorer's /select switch opens the containing folder with the file highlighted, and
            // the quotes keep a path with spaces as one argument.
            string arg = "/select,\"" + fullPath + "\"";
            System.Diagnostics.Process.Start("explorer.exe", arg);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            string arg = "-R \"" + fullPath + "\""; // Опция -R выделяет файл
            System.Diagnostics.Process.Start("open", arg);
        }
        else
        {
            // Для Linux (Nautilus, Dolphin и другие)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folderPath,
                UseShellExecute = true
            });
        }
    }
    
    /// <summary>
    /// Removes every entry whose name and path both match, so duplicates go together. It then keeps
    /// the old selected index if it is still in range and otherwise selects the last item. Example:
    /// five items with index 4 selected leave four items after one removal, so index 3 is selected.
    /// With nothing selected (-1) and items left, the last item is selected. An empty list leaves
    /// the selection unset.
    /// </summary>
    private void RemoveTrack(string name, string path)
    {
        int prevIndex = _listViewCollection.selectedIndex;
        _currentCollection.list.RemoveAll(track => track.Item1 == name && track.Item2 == path);
        // The same list instance is cleared and then set again, which makes the ListView rebind to
        // the changed contents.
        _listViewCollection.itemsSource = null;
        _listViewCollection.itemsSource = _currentCollection.list;
        
        if (prevIndex >= 0 && prevIndex < _currentCollection.list.Count)
        {
            _listViewCollection.selectedIndex = prevIndex;
        }
        else if (_currentCollection.list.Count > 0)
        {
            _listViewCollection.selectedIndex = _currentCollection.list.Count - 1;
        }
    }
    
    /// <summary>
    /// Removes by position, not by name or path, so index must be in range or List.RemoveAt throws
    /// ArgumentOutOfRangeException. Selection is restored as in RemoveTrack, and the queue button
    /// count is repainted.
    /// </summary>
    public void RemoveTrackFromPlaylist(string name, string path, int index)
    {
        int prevIndex = _listViewPlaylist.selectedIndex;
        _allTracksPlaylist.RemoveAt(index);
        _listViewPlaylist.itemsSource = null;
        _listViewPlaylist.itemsSource = _allTracksPlaylist;
        
        if (prevIndex >= 0 && prevIndex < _allTracksPlaylist.Count)
        {
            _listViewPlaylist.selectedIndex = prevIndex;
        }
        else if (_allTracksPlaylist.Count > 0)
        {
            _listViewPlaylist.selectedIndex = _allTracksPlaylist.Count - 1;
        }
        
        RepaintCountPlaylistBtn();
    }
    
    /// <summary>
    /// Same as the queue removal, but for the order list. It uses the same _listViewPlaylist view
    /// and ends by repainting the order button.
    /// </summary>
    public void RemoveTrackFromOrder(string name, string path, int index)
    {
        int prevIndex = _listViewPlaylist.selectedIndex;
        _allTracksOrder.RemoveAt(index);
        _listViewPlaylist.itemsSource = null;
        _listViewPlaylist.itemsSource = _allTracksOrder;
        
        if (prevIndex >= 0 && prevIndex < _allTracksOrder.Count)
        {
            _listViewPlaylist.selectedIndex = prevIndex;
        }
        else if (_allTracksOrder.Count > 0)
        {
            _listViewPlaylist.selectedIndex = _allTracksOrder.Count - 1;
        }
        
        RepaintCountOrderBtn();
    }

    /// <summary>
    /// Hands playback to the karaoke controller, passing the optional list item along with the
    /// path.
    /// </summary>
    private void StartTrack(string path, VisualElement item = null)
    {
        ApplicationData.KARAOKECONTROLLER.StartKFN(path, item);
    }
    
    /// <summary>
    /// The tuple is stored before the name check. For an empty name or one starting with "._", the
    /// method logs a warning and returns, so it skips ShowPlaylist and the count repaint.
    /// </summary>
    public void AddToPlaylist(string name, string path, string created, string teamName = "")
    {
        _allTracksPlaylist.Add((name,path,created,teamName));
        if (string.IsNullOrEmpty(name) || name.StartsWith("._"))
        {
            UnityEngine.Debug.LogWarning("Пропущен файл: " + name);
            return;
        }
        Debug.Log(name);
        Debug.Log(path);
        ShowPlaylist();
        RepaintCountPlaylistBtn();
    }
    
    public void AddToOrder(string name, string path, string team_name)
    {
        // Round-trip "o" format with invariant culture gives a sortable ISO 8601 UTC timestamp
        // whatever the machine locale is.
        string createdUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        // When ApplicationData.orderToPlaylist is set, orders go straight into the queue and carry
        // the team name as the fourth tuple field.
        if (ApplicationData.orderToPlaylist)
            AddToPlaylist(name, path, createdUtc, team_name);
        else AddToOrder_Internal(name, path, createdUtc, team_name);
    }

    private string GetFfmpegPath()
    {
        // Resolves to the StreamingAssets copy of ffmpeg and throws FileNotFoundException if that
        // file is absent.
        return GetFfmpegPath_Player();
    }

// Путь в билде (когда запущена собранная игра)
    private string GetFfmpegPath_Player()
    {
        // No extension is appended, so File.Exists checks a file literally named "ffmpeg" in
        // StreamingAssets/fftools.
        string path = Path.Combine(Application.streamingAssetsPath, "fftools", "ffmpeg");
        return EnsureExistsOrThrow(path, "ffmpeg (Player)");
    }

// Путь в исходниках (разработка в Unity Editor)
    private string GetFfmpegPath_Editor()
    {
        string path = Path.Combine(Application.dataPath, "Plugins", "FFTools", "ffmpeg");
        return EnsureExistsOrThrow(path, "ffmpeg (Editor)");
    }

    private string EnsureExistsOrThrow(string path, string label)
    {
        // The label only appears in the exception message; an existing path is returned unchanged.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"{label} not found at: {path}");
        }
        return path;
    }
    
    /// <summary>
    /// Like AddToPlaylist, it stores the tuple first and stops after a warning for empty or "._"
    /// names. An order view that is already set up is rebuilt; otherwise the order button gets the
    /// "blink" class and starts blinking.
    /// </summary>
    private void AddToOrder_Internal(string name, string path, string created, string team_name)
    {
        _allTracksOrder.Add((name, path, created, team_name));

        if (string.IsNullOrEmpty(name) || name.StartsWith("._"))
        {
            UnityEngine.Debug.LogWarning("Пропущен файл: " + name);
            return;
        }

        Debug.Log(name);
        Debug.Log(path);

        if (_isListViewOrderInitialized)
        {
            InitializeListViewOrder(true);
        }
        else
        {
            InitUIToolkit.Instance.playlistOrderBtn.AddToClassList("blink");
            InitUIToolkit.Instance.playlistOrderBtn.StartBlink(this, 0.6f, 0.2f, 1f);
        }

        RepaintCountOrderBtn();
    }
    
    public void RepaintCountOrderBtn()
    {
        // Button text is the localized word followed by the count, e.g. three orders in English
        // give "Orders 3"; at zero only the word is shown.
        int countOrder = _allTracksOrder.Count;
        if (ApplicationData.ENGLISH)
        {
            if (countOrder != 0) InitUIToolkit.Instance.playlistOrderBtn.text = "Orders " + countOrder;
            else InitUIToolkit.Instance.playlistOrderBtn.text = "Orders";
        }
        else
        {
            if (countOrder != 0) InitUIToolkit.Instance.playlistOrderBtn.text = "Заказы " + countOrder;
            else InitUIToolkit.Instance.playlistOrderBtn.text = "Заказы";
        }
    }
    
    public void RepaintCountPlaylistBtn()
    {
        // Same rule as the order button: two queued tracks in Russian give "Очередь 2", and an
        // empty queue gives "Очередь".
        int countPlaylist = _allTracksPlaylist.Count;
        if (ApplicationData.ENGLISH)
        {
            if (countPlaylist != 0) 
                InitUIToolkit.Instance.playlistPlaylistBtn.text = "Queue " + countPlaylist;
            else 
                InitUIToolkit.Instance.playlistPlaylistBtn.text = "Queue";
        }
        else
        {
            if (countPlaylist != 0) InitUIToolkit.Instance.playlistPlaylistBtn.text ="Очередь " + countPlaylist;
            else InitUIToolkit.Instance.playlistPlaylistBtn.text = "Очередь";
        }
    }

    private string EscapeTableName(string tableName)
    {
        // Doubling "]" keeps a name from closing the bracketed identifier early: "my]list" becomes
        // "[my]]list]".
        string escapedName = tableName.Replace("]", "]]");
        return "[" + escapedName + "]";
    }

    /// <summary>
    /// Filters and sorts a collection off the main thread, then shows the result. The source list,
    /// and with findAllTabs every tab's list, is copied first. Query words come from splitting on
    /// spaces, then stripping diacritics and lowercasing. A track matches only if each word is a
    /// substring of its normalized name, so "bel ami" matches "Bél Amie". A blank query returns the
    /// whole current collection, even when findAllTabs is on.
    /// </summary>
    private async UniTask SearchTracksAsync(string searchText, int version, Playlist playlistOverride = null)
    {
        // The counter is bumped at the start of each call, before any work is done.
        _collectionOperationVersion++;
        Playlist searchCollection = playlistOverride ?? _currentCollection;
        
        // Копируем данные ДО запуска задачи, чтобы избежать изменения коллекции во время поиска
        var currentSnapshot = (searchCollection?.list != null)
            ? new List<(string, string, string)>(searchCollection.list)
            : new List<(string, string, string)>();
        
        // Если включен поиск по всем табам, собираем данные из всех табов
        bool findAllTabs = ApplicationData.findAllTabs;
        List<(string, string, string)> allTabsSnapshot = null;
        if (findAllTabs)
        {
            // Lists are appended as they are, so a track present in both the all-tracks list and
            // another tab appears once per list.
            allTabsSnapshot = new List<(string, string, string)>();
            // Добавляем коллекцию всех треков
            if (_allTracksCollection?.list != null)
            {
                allTabsSnapshot.AddRange(_allTracksCollection.list);
            }
            // Добавляем все остальные таблицы
            if (ApplicationData.globalKaraokeLists != null)
            {
                foreach (var playlist in ApplicationData.globalKaraokeLists)
                {
                    if (playlist?.list != null)
                    {
                        allTabsSnapshot.AddRange(playlist.list);
                    }
                }
            }
        }
        
        // Копируем настройки сортировки ДО запуска задачи (они могут измениться во время выполнения)
        var sortColumn = _collectionSortColumn;
        // The sort column, direction and context are captured here, so later changes to the sort
        // state do not affect a search already running.
        var ascending = _collectionSortAscending;
        var sortContext = CaptureCollectionSortContext(sortColumn);
        
        string trimmedSearchText = searchText?.Trim() ?? "";
        // The returned tokens identify this operation; the finally block compares their first item
        // with _collectionFilterOperationVersion.
        var operationTokens = BeginCollectionFilterOperation(
            string.IsNullOrWhiteSpace(trimmedSearchText) ? "Loading collection..." : "Searching collection...",
            string.IsNullOrWhiteSpace(trimmedSearchText) ? "Загрузка коллекции..." : "Поиск по коллекции...");

        try
        {
        
        // The lambda only touches the copied lists and the captured sort values, never the live
        // collection.
        var filteredTracks = await UniTask.RunOnThreadPool(() =>
        {
            List<(string, string, string)> filteredTracks;

            // The untrimmed text is checked here, but IsNullOrWhiteSpace treats a query of only
            // spaces as blank just like the trimmed check does.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                filteredTracks = new List<(string, string, string)>(currentSnapshot);
            }
            else
            {
                // Разбиваем поисковый запрос на отдельные слова для поиска по нескольким словам
                string[] searchWords = searchText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(w => RemoveDiacritics(w.Trim()).ToLowerInvariant())
                    .ToArray();
                
                // Выбираем источник данных для поиска
                var searchSource = findAllTabs && allTabsSnapshot != null ? allTabsSnapshot : currentSnapshot;
                
                // Выполняем поиск: все слова должны присутствовать в названии (AND логика)
                filteredTracks = searchSource.Where(track =>
                {
                    // A null name counts as empty, so it matches no non-empty word.
                    var name = track.Item1 ?? "";
                    // Нормализуем название трека: удаляем диакритические знаки и приводим к нижнему регистру
                    var normalizedName = RemoveDiacritics(name).ToLowerInvariant();
                    
                    // Проверяем, что ВСЕ слова из поискового запроса присутствуют в названии
                    return searchWords.All(word => normalizedName.Contains(word));
                }).ToList();
            }

            // Sorting happens on the pool thread on the already filtered list, so the main thread
            // only has to assign the result.
            SortCollectionListInPlace(filteredTracks, sortColumn, ascending, sortContext);

            return filteredTracks;
        });

        await UniTask.SwitchToMainThread();
        
        // A newer search (different version) or a switch to another collection makes this result
        // stale; it is dropped, and the finally block may still close the status operation.
        if (version != _collectionSearchVersion || searchCollection != _currentCollection)
        {
            return;
        }
        
        // The view now shows a new filtered list, while _currentCollection.list itself keeps every
        // track.
        _listViewCollection.itemsSource = filteredTracks;
        _listViewCollection.Rebuild();
        UpdateCollectionHeaderTitles();
        CompleteCollectionFilterOperation(
            operationTokens,
            string.IsNullOrWhiteSpace(trimmedSearchText)
                ? $"Collection loaded: {filteredTracks.Count}"
                : $"Search completed: {filteredTracks.Count}",
            string.IsNullOrWhiteSpace(trimmedSearchText)
                ? $"Коллекция загружена: {filteredTracks.Count}"
                : $"Поиск завершён: {filteredTracks.Count}");
        }
        finally
        {
            // дополнительная подстраховка: если по каким-то причинам Complete не сработал
            if (operationTokens.Item1 == _collectionFilterOperationVersion && _isCollectionFilterOperationRunning)
            {
                // This covers the early stale return and any exception. If this operation is still
                // the current one and still marked running, it is closed with text that has no
                // count.
                CompleteCollectionFilterOperation(
                    operationTokens,
                    string.IsNullOrWhiteSpace(trimmedSearchText) ? "Collection loaded" : "Search completed",
                    string.IsNullOrWhiteSpace(trimmedSearchText) ? "Коллекция загружена" : "Поиск завершён"
                );
            }
        }
    }


    /// <summary>
    /// Decomposes the text (FormD), drops every NonSpacingMark code point and recomposes it
    /// (FormC). "é" becomes "e", and in Cyrillic "ё" becomes "е" and "й" becomes "и". Both the
    /// query and the names go through this, so these letters match their plain forms. Null or empty
    /// text is returned as it is.
    /// </summary>
    public static string RemoveDiacritics(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        string normalized = text.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();

        foreach (char c in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }

        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    
    public async void CreateDatabase(string tableName = AllTracksTableName) 
    {
        using (var connection = new SqliteConnection(connectionString))
        {
            await connection.OpenAsync();

            using (var command = connection.CreateCommand())
            {
                // IF NOT EXISTS leaves an existing table and its rows untouched; new rows get an
                // autoincrement id and an empty videopath by default.
                command.CommandText = $@"
                        CREATE TABLE IF NOT EXISTS {EscapeTableName(tableName)} (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            name TEXT NOT NULL,
                            path TEXT NOT NULL,
                            videopath TEXT DEFAULT ''
                        );";

                await command.ExecuteNonQueryAsync();
            }
        }
    }


    /// <summary>
    /// Recursively collects full paths of files with the listed extensions, skipping names that
    /// begin with "._". Within a folder, results are grouped by extension in array order, and then
    /// each subfolder follows depth first. An exception while scanning a folder is logged, and the
    /// files already gathered for it are still returned, so the caller never sees an exception from
    /// the scan.
    /// </summary>
    public List<string> FindAllKfnFiles(string path)
    {
        List<string> files = new List<string>();
        try
        {
            string[] extensions = { "kfn", "vkz", "cdg", "mp4", "lrc", "mp3" };
            foreach (string ext in extensions)
            {
                foreach (string file in Directory.GetFiles(path, "*." + ext))
                {
                    if (Path.GetFileName(file).StartsWith("._"))
                    {
                        UnityEngine.Debug.LogWarning("Пропущен мусорный файл macOS: " + file);
                        continue;
                    }
                    files.Add(Path.GetFullPath(file));
                }
            }

            foreach (string dir in Directory.GetDirectories(path))
            {
                try
                {
                    files.AddRange(FindAllKfnFiles(dir));
                }
                catch (UnauthorizedAccessException ex)
                {
                    UnityEngine.Debug.LogWarning("Нет доступа к папке: " + dir + " (" + ex.Message + ")");
                    var dialog =
                        Instantiate(dialogPrefab, dialogTransform).GetComponent<Dialog>();
                    if (ApplicationData.ENGLISH)
                        dialog
                            .Setup("Attention!",
                                "No access to folder: " + dir + " (" + ex.Message + ")",
                                2);
                    else
                        dialog
                            .Setup("Внимание!",
                                "Нет доступа к папке: " + dir + " (" + ex.Message + ")",
                                2);
                }
                catch (IOException ex)
                {
                    UnityEngine.Debug.LogWarning("Ошибка чтения папки: " + dir + " (" + ex.Message + ")");
                    var dialog = Instantiate(dialogPrefab, dialogTransform).GetComponent<Dialog>();
                    if (ApplicationData.ENGLISH)
                        dialog.Setup("Attention!",
                                "Error reading folder: " + dir + " (" + ex.Message + ")",
                                2);
                    else
                        dialog
                            .Setup("Внимание!",
                                "Ошибка чтения папки: " + dir + " (" + ex.Message + ")",
                                2);
                }
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("Ошибка при сканировании " + path + ": " + ex.Message);
        }

        return files;
    }


    public async Task RemoveDuplicatePathsAsync(string tableName = AllTracksTableName)
    {
        await Task.Run(() =>
        {
            // Appends a 300 second busy timeout to the connection string so the long delete can
            // wait for other connections.
            using (var connection = new SqliteConnection(connectionString + ";Timeout=300"))
            {
                connection.Open();

                // 1. Создание временной таблицы с ID для сохранения
                UnityEngine.Debug.Log("Создаем временную таблицу...");
                using (var cmd = connection.CreateCommand())
                {
                    // For each distinct path the smallest id is kept. Rows sharing path with ids
                    // 3, 7 and 9 keep 3, and 7 and 9 count as duplicates. Tables from
                    // CreateDatabase use SQLite's default binary collation, so paths differing
                    // only in letter case are not treated as duplicates.
                    cmd.CommandText = $@"
                        CREATE TEMPORARY TABLE UniqueTracks AS
                        SELECT MIN(id) as min_id, path
                        FROM {EscapeTableName(tableName)}
                        GROUP BY path";
                    cmd.ExecuteNonQuery();
                }

                // 2. Проверка наличия дубликатов
                int duplicatesCount;
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = $@"
                        SELECT COUNT(*) FROM {EscapeTableName(tableName)} 
                        WHERE id NOT IN (SELECT min_id FROM UniqueTracks)";
                    duplicatesCount = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // Returning here skips the DROP, but a SQLite temporary table belongs to its
                // connection and goes away when the connection is disposed.
                if (duplicatesCount == 0)
                {
                    return;
                }

                // 3. Удаление дубликатов
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        using (var cmd = connection.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = $@"
                                DELETE FROM {EscapeTableName(tableName)}
                                WHERE id NOT IN (SELECT min_id FROM UniqueTracks)";
                            cmd.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // After rollback the exception is rethrown, so the Task returned by this
                        // method faults and the table is left as it was.
                        transaction.Rollback();
                        UnityEngine.Debug.LogError("Ошибка: " + ex.Message);
                        throw;
                    }
                }

                // 4. Удаление временной таблицы
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "DROP TABLE UniqueTracks";
                    cmd.ExecuteNonQuery();
                }
            }
        });
    }

    
    private void Update()
    {
        if (UnityEngine.Input.GetMouseButtonUp(0))
        {
            // _currentDragGhost is used without a null check, so it has to be assigned before the
            // first left-button release.
            _currentDragGhost.SetActive(false);
        }

        if (UnityEngine.Input.GetKeyDown(KeyCode.Escape))
        {
            // Escape clears the settings flag and hides the settings object in the same frame.
            FlagCloseSettings();
            settingsGameObject.SetActive(false);
        }
    }

    // Эти методы оставлены доступными, если где-то они вызываются из UI / других контроллеров
    public void FlagOpenSettings()
    {
        ApplicationData.nowInSettings = true;
    }
    
    public void FlagCloseSettings()
    {
        ApplicationData.nowInSettings = false;
    }

    public void AddExtFtp()
    {
        // Each call creates a new form under dialogTransform and configures it for FTP.
        var ext = Instantiate(prefabFormAddExt, dialogTransform);
        ext.GetComponent<AddExtCollectionFromPrefab>().SetupForFTP();
    }
    public void AddExtHttp()
    {
        // Each call creates a new form under dialogTransform and configures it for HTTP.
        var ext = Instantiate(prefabFormAddExt, dialogTransform);
        ext.GetComponent<AddExtCollectionFromPrefab>().SetupForHTTP();
    }
    
    /// <summary>
    /// Queues a web playlist for background download. Nothing happens when the DownloadWebPlaylist
    /// setting is off, or when the playlist is not of type 1 or has no list. A null argument means
    /// the current collection.
    /// </summary>
    public void StartDownloadMissingWebTracks(Playlist webPlaylist = null)
    {
        if (!ApplicationData.DownloadWebPlaylist) return;
        if (webPlaylist == null)
            webPlaylist = _currentCollection;
        if (webPlaylist == null || webPlaylist.playlistInfo?.Type != 1 || webPlaylist.list == null)
            return;

        // A playlist already waiting is not queued twice, but one being downloaded has already
        // been dequeued and can be queued again.
        if (!_pendingWebDownloadPlaylists.Contains(webPlaylist))
            _pendingWebDownloadPlaylists.Enqueue(webPlaylist);

        if (!_downloadQueueRunning)
        {
            // _downloadQueueRunning stops a second runner from starting while one is draining the
            // queue.
            DownloadMissingWebTracksQueueAsync().Forget();
        }
    }
    
    /// <summary>
    /// Drains the queue one playlist at a time, awaiting each before taking the next. Turning the
    /// setting off clears everything still pending. An exception is logged and ends the loop, and
    /// the playlists left in the queue stay there until the next StartDownloadMissingWebTracks call
    /// starts a new runner.
    /// </summary>
    private async UniTaskVoid DownloadMissingWebTracksQueueAsync()
    {
        _downloadQueueRunning = true;

        try
        {
            while (_pendingWebDownloadPlaylists.Count > 0)
            {
                if (!ApplicationData.DownloadWebPlaylist)
                {
                    _pendingWebDownloadPlaylists.Clear();
                    break;
                }

                var playlist = _pendingWebDownloadPlaylists.Dequeue();
                await DownloadMissingWebTracksForPlaylistAsync(playlist);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"Ошибка автоскачивания web-плейлиста: {ex}");
        }
        finally
        {
            _downloadQueueRunning = false;
        }
    }
    
    private async UniTask DownloadMissingWebTracksForPlaylistAsync(Playlist webPlaylist)
    {
        string tableName = webPlaylist?.playlistInfo?.Name;
        var playlistItems = webPlaylist?.list;

        if (string.IsNullOrWhiteSpace(tableName) || playlistItems == null)
            return;

        // The list of entries to download is built once, before the loop, from items whose path
        // passes IsWebPath.
        var toDownload = new List<(string name, string url, string created)>();
        foreach (var item in playlistItems)
        {
            if (IsWebPath(item.Item2))
                toDownload.Add((item.Item1, item.Item2, item.Item3));
        }

        int total = toDownload.Count;
        if (total == 0)
            return;

        for (int i = 0; i < total; i++)
        {
            // The setting is checked before every file, so switching it off stops after the
            // current file and shows how many were reached, e.g. "(4/12)".
            if (!ApplicationData.DownloadWebPlaylist)
            {
                if (ApplicationData.StringInfo != null)
                    ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                        ? $"Download stopped ({i}/{total})"
                        : $"Скачивание остановлено ({i}/{total})";
                return;
            }

            var (name, url, _) = toDownload[i];

            if (ApplicationData.StringInfo != null)
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                    ? $"Downloading [{tableName}]: {i + 1}/{total}"
                    : $"Скачивание [{tableName}]: {i + 1}/{total}";

            // Success is judged by the downloadedFilePath field after the call, and errorMessage
            // is shown otherwise. Both are instance fields, so downloads are awaited strictly one
            // after another.
            await DownloadFileAsync(url, null, false, null);

            if (!string.IsNullOrWhiteSpace(downloadedFilePath))
            {
                // The stored row is updated from the URL to the local file before the in-memory
                // list, keeping the table and the list consistent.
                await PlaylistStatic.UpdatePathByOldPath(tableName, url, downloadedFilePath);

                for (int j = 0; j < playlistItems.Count; j++)
                {
                    // Every in-memory entry with this URL, compared without case, gets the local
                    // path, while the name and created fields are kept.
                    if (string.Equals(playlistItems[j].Item2, url, StringComparison.OrdinalIgnoreCase))
                    {
                        playlistItems[j] = (
                            playlistItems[j].Item1,
                            downloadedFilePath,
                            playlistItems[j].Item3
                        );
                    }
                }
                // The online column finds downloaded tracks by their new local path.
                MarkCollectionLookupDirty();

                // пачкой обновляем UI, чтобы он не дёргался на каждом файле
                if ((i + 1) % 10 == 0 && _currentCollection == webPlaylist)
                {
                    // Refreshes after the 10th, 20th and later files if the playlist is still
                    // shown; a failed 10th file gives no refresh at that step.
                    InitializeListViewCollection();
                }
            }
            else
            {
                if (ApplicationData.StringInfo != null)
                    ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                        ? $"Download error: {name}\n{errorMessage}"
                        : $"Ошибка скачивания: {name}\n{errorMessage}";
            }

            // Yielding once per file hands control back between downloads, so the status text can
            // update.
            await UniTask.Yield();
        }

        // The final text reports total/total, counting attempts whether or not each download
        // succeeded.
        if (ApplicationData.StringInfo != null)
            ApplicationData.StringInfo.text = ApplicationData.ENGLISH
                ? $"[{tableName}] Download completed: {total}/{total}"
                : $"[{tableName}] Скачивание завершено: {total}/{total}";

        if (_currentCollection == webPlaylist)
            InitializeListViewCollection();
    }
    
    public float GetCurrentDownloadProgress()
    {
        // Returns 0 when no request is active, otherwise that request's downloadProgress.
        if (_activeRequest == null) return 0f;
        return _activeRequest.downloadProgress;
    }
}
