using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Mono.Data.Sqlite;
#nullable enable
/// <summary>
/// Утилита для работы с SQLite в Unity.
/// </summary>
public static class SQL
{
    /// <summary>
    /// Database.db lives in Unity's persistent data folder; playlists.db for PlaylistsInfo is a
    /// separate file, so the two never share a transaction.
    /// </summary>
    public static string connectionString = "URI=file:" + Application.persistentDataPath + "/Database.db";
    // Статическое поле для отслеживания состояния базы данных (true — занята, false — свободна)
    public static bool isBusy = false;

    /// <summary>
    /// Преобразует строку в объект, который можно использовать в SQL-запросах.
    /// Если строка пустая или равна null, возвращает DBNull.Value.
    /// </summary>
    /// <param name="value">Строка, которую нужно преобразовать.</param>
    /// <returns>Исходная строка или DBNull.Value.</returns>
    private static object ToDbValue(string? value) 
        => string.IsNullOrEmpty(value) ? DBNull.Value : value;

    public static class PlaylistStatic
    {
        public static List<(string name, string path, string created)> GetNewList(List<(string name, string path)> tracks)
        {
            List<(string name, string path, string created)> newlist = new List<(string name, string path, string created)>();

            foreach ((string name, string path) track in tracks)
                newlist.Add((track.name, track.path, null));

            return newlist;

        }

        /// <summary>
        /// Создает таблицу в базе данных SQLite и добавляет в нее треки.
        /// </summary>
        /// <param name="tableName">Имя таблицы для создания.</param>
        /// <param name="tracks">Список треков для добавления. Может быть null или пустым.</param>
        /// <returns>UniTask, который завершается после создания таблицы и добавления треков.</returns>
        /// <remarks>
        /// Метод устанавливает флаг isBusy = true перед выполнением операций для предотвращения параллельных вызовов.
        /// После завершения флаг сбрасывается в false. Если tableName является null или пустой, метод возвращается без выполнения.
        /// Таблица создается с помощью IF NOT EXISTS, чтобы избежать ошибки, если таблица уже существует.
        /// </remarks>
        public static async UniTask CreateTable(string tableName, List<(string name, string path, string created)> tracks = null)
        {
            // Every public operation returns without work when isBusy is set, so a concurrent
            // caller gets no error and no result. The flag is a plain bool, so check and set are
            // not atomic.
            if (isBusy || string.IsNullOrWhiteSpace(tableName))
                return;

            isBusy = true;
            // Database work runs on the thread pool; the finally block always returns to the main
            // thread, so callers resume on Unity's main thread even after an exception.
            await UniTask.SwitchToThreadPool();

            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $@"
                            CREATE TABLE IF NOT EXISTS [{EscapeTableName(tableName)}] (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                name TEXT NOT NULL,
                                path TEXT NOT NULL,
                                created TEXT,
                                videopath TEXT DEFAULT ''
                            )";
                        await cmd.ExecuteNonQueryAsync();
                    }

                    // The table is created on the same connection before tracks are inserted;
                    // AddTracksInternal(conn, ...) is called directly because the public overload
                    // would see isBusy and skip.
                    if (tracks != null && tracks.Count > 0)
                    {
                        await AddTracksInternal(conn, tableName, tracks);
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Обновляет таблицу, добавляя новые треки и, с возможностью, обновляя существующие.
        /// </summary>
        /// <param name="tableName">Имя таблицы для обновления.</param>
        /// <param name="tracks">Список кортежей, где каждый кортеж содержит string (песня), string (путь), string (дата создания).</param>
        /// <param name="updateExisting">Флаг, указывающий, нужно ли обновлять существующие треки, если они уже есть в таблице.</param>
        /// <returns>UniTask, который завершается после обновления таблицы.</returns>
        /// <remarks>
        /// Метод проверяет, существует ли трек в таблице по полю 'name'. Если трека нет, он добавляется.
        /// Если трек существует и updateExisting = true, он обновляется. Если updateExisting = false, трек не обновляется.
        /// </remarks>
        public static async UniTask UpdateTable(
            string tableName,
            List<(string name, string path, string created)> tracks,
            bool updateExisting = false)
        {
            // A null or empty track list does nothing.
            if (isBusy || string.IsNullOrWhiteSpace(tableName) || tracks == null || tracks.Count == 0)
                return;

            isBusy = true;
            await UniTask.SwitchToThreadPool();
            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        foreach (var track in tracks)
                        {
                            // Existence is checked per track by name only; two tracks sharing a
                            // name in the input result in one insert and then an update (or skip)
                            // of that row.
                            cmd.CommandText = $"SELECT COUNT(*) FROM [{EscapeTableName(tableName)}] WHERE name = @name";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@name", track.name);
                            long count = (long)await cmd.ExecuteScalarAsync();

                            if (count == 0)
                            {
                                cmd.CommandText = $"INSERT INTO [{EscapeTableName(tableName)}] (name, path, created, videopath) VALUES (@name, @path, @created, @videopath)";
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@name", track.name);
                                cmd.Parameters.AddWithValue("@path", track.path);
                                // A null created is passed through as is.
                                cmd.Parameters.AddWithValue("@created", track.created);
                                cmd.Parameters.AddWithValue("@videopath", "");
                                await cmd.ExecuteNonQueryAsync();
                            }
                            else if (updateExisting)
                            {
                                cmd.CommandText = $"UPDATE [{EscapeTableName(tableName)}] SET path = @path, created = @created, videopath = @videopath WHERE name = @name";
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@name", track.name);
                                cmd.Parameters.AddWithValue("@path", track.path);
                                cmd.Parameters.AddWithValue("@created", track.created);
                                cmd.Parameters.AddWithValue("@videopath", "");
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// The same as the overload above but without created: inserted rows leave created at its
        /// default and updates keep the stored date.
        /// </summary>
        public static async UniTask UpdateTable(
            string tableName,
            List<(string name, string path)> tracks,
            bool updateExisting = false)
        {
            if (isBusy || string.IsNullOrWhiteSpace(tableName) || tracks == null || tracks.Count == 0)
                return;

            isBusy = true;
            await UniTask.SwitchToThreadPool();
            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        foreach (var track in tracks)
                        {
                            cmd.CommandText = $"SELECT COUNT(*) FROM [{EscapeTableName(tableName)}] WHERE name = @name";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@name", track.name);
                            long count = (long)await cmd.ExecuteScalarAsync();

                            if (count == 0)
                            {
                                cmd.CommandText = $"INSERT INTO [{EscapeTableName(tableName)}] (name, path, videopath) VALUES (@name, @path, @videopath)";
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@name", track.name);
                                cmd.Parameters.AddWithValue("@path", track.path);
                                cmd.Parameters.AddWithValue("@videopath", "");
                                await cmd.ExecuteNonQueryAsync();
                            }
                            else if (updateExisting)
                            {
                                cmd.CommandText = $"UPDATE [{EscapeTableName(tableName)}] SET path = @path, videopath = @videopath WHERE name = @name";
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@name", track.name);
                                cmd.Parameters.AddWithValue("@path", track.path);
                                cmd.Parameters.AddWithValue("@videopath", "");
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Обновляет или вставляет трек по имени, сравнивая даты создания, если такой трек уже существует.
        /// </summary>
        /// <param name="tableName">Имя таблицы.</param>
        /// <param name="incoming">Список кортежей из БД сервера (название песни, путь до этой песни, дата создания).</param>
        /// <returns>Задача UniTask, представляющая асинхронную операцию.</returns>
        /// <remarks>
        /// Проверяет, существует ли песня в таблице по имени. Если да, сравнивает даты создания, используя IsIncomingCreatedNewer.
        /// Если входящая дата новее или текущая не определена, обновляет путь и дату. В противном случае пропускает.
        /// Если песни нет, добавляет новую запись. Выполняется асинхронно в ThreadPool с блокировкой для потокобезопасности.
        /// </remarks>
        public static async UniTask UpsertIfNewerByCreated(
            string tableName,
            List<(string name, string path, string created)> incoming)
        {
            if (isBusy || string.IsNullOrWhiteSpace(tableName) || incoming == null || incoming.Count == 0)
                return;

            isBusy = true;
            await UniTask.SwitchToThreadPool();
            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        foreach (var track in incoming)
                        {
                            // No row gives null, a row without a date gives DBNull.
                            cmd.CommandText = $"SELECT created FROM [{EscapeTableName(tableName)}] WHERE name = @name LIMIT 1";
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@name", track.name);
                            object stored = await cmd.ExecuteScalarAsync();

                            if (stored == null)
                                cmd.CommandText = $"INSERT INTO [{EscapeTableName(tableName)}] (name, path, created) VALUES (@name, @path, @created)";
                            else if (IsIncomingCreatedNewer(track.created, stored as string))
                                cmd.CommandText = $"UPDATE [{EscapeTableName(tableName)}] SET path = @path, created = @created WHERE name = @name";
                            else
                                continue;

                            cmd.Parameters.AddWithValue("@path", track.path);
                            cmd.Parameters.AddWithValue("@created", track.created);
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Синхронизирует локальную коллекцию с серверным списком web-плейлиста.
        /// Перед запуском серверный список проверяется; если список пустой или данные повреждены, работа отменяется.
        /// Вставка/удаление выполняется одной транзакцией, поэтому при ошибке локальный список остаётся прежним.
        /// </summary>
        public static async UniTask SynchronizeWebPlaylist(
            string tableName,
            List<(string name, string path, string created)> incoming)
        {
            // Validation happens before isBusy is taken, so these throws never leave the flag set.
            // Unlike the other methods, a busy database throws here instead of returning silently.
            if (string.IsNullOrWhiteSpace(tableName) || incoming == null) throw new ArgumentException("Не указана таблица или серверный список отсутствует.");
            if (incoming.Count == 0) throw new InvalidDataException($"[{tableName}] Сервер вернул пустой список. Синхронизация отменена, локальный плейлист сохранён.");
            if (isBusy) throw new InvalidOperationException("База плейлистов занята. Синхронизация не выполнена.");
            // Any track with a blank name or path rejects the whole list; nothing is written.
            foreach (var item in incoming) if (string.IsNullOrWhiteSpace(item.name) || string.IsNullOrWhiteSpace(item.path)) throw new InvalidDataException("Сервер вернул трек без name или path. Синхронизация отменена.");

            isBusy = true;
            try
            {
                await UniTask.SwitchToThreadPool();
                using (var conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    // The name is quoted with double quotes, doubling any embedded quote, unlike
                    // the bracket quoting used elsewhere in this class.
                    var table = "\"" + tableName.Replace("\"", "\"\"") + "\"";

                    var schema = conn.CreateCommand();
                    try
                    {
                        schema.CommandText = $@"CREATE TABLE IF NOT EXISTS {table} (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        name TEXT NOT NULL,
                        path TEXT NOT NULL,
                        created TEXT,
                        videopath TEXT DEFAULT '',
                        remote_url TEXT
                    )";
                        await schema.ExecuteNonQueryAsync();
                    }
                    finally { schema?.Dispose(); }

                    // Older tables may lack created; it must exist before the SELECT below reads
                    // it.
                    await EnsureCreatedColumnExists(conn, tableName);

                    schema = conn.CreateCommand();
                    try
                    {
                        schema.CommandText = $"PRAGMA table_info({table})";
                        bool hasRemoteUrl = false;
                        using (var reader = await schema.ExecuteReaderAsync())
                            while (await reader.ReadAsync())
                                if (string.Equals(reader["name"]?.ToString(), "remote_url", StringComparison.OrdinalIgnoreCase))
                                {
                                    hasRemoteUrl = true;
                                    break;
                                }

                        // remote_url is added to tables created before that column existed; CREATE
                        // TABLE IF NOT EXISTS leaves such tables unchanged.
                        if (!hasRemoteUrl)
                        {
                            using (var alter = conn.CreateCommand())
                            {
                                alter.CommandText = $"ALTER TABLE {table} ADD COLUMN remote_url TEXT";
                                await alter.ExecuteNonQueryAsync();
                            }
                        }
                    }
                    finally { schema?.Dispose(); }

                    // Server list reduced to distinct (name, url) pairs; for a duplicated pair
                    // only the newest parseable created is kept. serverNameCount counts distinct
                    // URLs per name, so a name that appears with two different URLs counts 2 and
                    // is excluded from name-only matching below.
                    var server = new Dictionary<(string name, string url), string>();
                    var serverNameCount = new Dictionary<string, int>(StringComparer.Ordinal);
                    foreach (var item in incoming)
                    {
                        var key = (item.name, item.path);
                        if (!server.TryGetValue(key, out var oldCreated))
                        {
                            // The per-name counter is bumped only when a new (name, url) key is
                            // first seen, so repeating the same pair does not inflate the count.
                            server[key] = item.created; serverNameCount[item.name] = serverNameCount.ContainsKey(item.name) ? serverNameCount[item.name] + 1 : 1;
                        }
                        else if (IsIncomingCreatedNewer(item.created, oldCreated)) server[key] = item.created;
                    }

                    // Старый локальный список читается до изменения таблицы.
                    var oldRows = new List<(long id, string name, string path, string created, string remote)>();
                    var oldByKey = new Dictionary<(string name, string url), List<int>>();
                    var oldByName = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                    schema = conn.CreateCommand();
                    try
                    {
                        schema.CommandText = $"SELECT rowid, name, path, created, remote_url FROM {table}";
                        using (var reader = await schema.ExecuteReaderAsync())
                            while (await reader.ReadAsync())
                            {
                                // Null name or path is read as "" so the name index and tuple
                                // never hold null keys; created and remote keep null to mean
                                // "absent".
                                var row = (reader.GetInt64(0), reader.IsDBNull(1) ? "" : reader.GetString(1), reader.IsDBNull(2) ? "" : reader.GetString(2), (string)null, (string)null);
                                row.Item4 = reader.IsDBNull(3) ? null : reader.GetString(3);
                                row.Item5 = reader.IsDBNull(4) ? null : reader.GetString(4);
                                int index = oldRows.Count;
                                oldRows.Add(row);
                                if (!oldByName.TryGetValue(row.Item2, out var nameIndexes)) { nameIndexes = new List<int>(); oldByName[row.Item2] = nameIndexes; }
                                nameIndexes.Add(index);
                                // A local row is indexed by (name, url) using remote_url when set,
                                // otherwise its path if that path is itself an http(s) URL. Rows
                                // with neither (plain local files without remote_url) are
                                // reachable only through oldByName.
                                string url = !string.IsNullOrEmpty(row.Item5) ? row.Item5 : (IsHttpUrl(row.Item3) ? row.Item3 : null);
                                if (url != null)
                                {
                                    var key = (row.Item2, url);
                                    if (!oldByKey.TryGetValue(key, out var indexes)) { indexes = new List<int>(); oldByKey[key] = indexes; }
                                    indexes.Add(index);
                                }
                            }
                    }
                    finally { schema?.Dispose(); }
                    // Abort guard: only applies once the local list has 20 or more rows, and
                    // cancels when the server keeps fewer than half of them. Example: 40 local
                    // rows and 19 distinct server tracks gives 19*2=38 < 40, so the sync throws;
                    // with 20 server tracks, 40 < 40 is false and the sync proceeds. The 2L
                    // multiplier keeps the product in long arithmetic.
                    if (oldRows.Count >= 20 && server.Count * 2L < oldRows.Count)
                        throw new InvalidDataException($"[{tableName}] Подозрительно короткий ответ сервера: {server.Count} треков " +
                            $"вместо {oldRows.Count} локальных (>50% удалений). Синхронизация отменена, локальный плейлист сохранён.");

                    var used = new bool[oldRows.Count];
                    int added = 0, updated = 0, removed = 0, invalidated = 0, processed = 0;
                    using (SqliteTransaction tx = conn.BeginTransaction())
                    using (SqliteCommand insert = conn.CreateCommand(), update = conn.CreateCommand(), delete = conn.CreateCommand())
                    {
                        insert.Transaction = tx;
                        insert.CommandText = $"INSERT INTO {table} (name, path, created, remote_url) VALUES (@name, @path, @created, @url)";
                        var insName = insert.Parameters.Add("@name", DbType.String);
                        var insPath = insert.Parameters.Add("@path", DbType.String);
                        var insCreated = insert.Parameters.Add("@created", DbType.String);
                        var insUrl = insert.Parameters.Add("@url", DbType.String);

                        update.Transaction = tx;
                        update.CommandText = $"UPDATE {table} SET path=@path, created=@created, remote_url=@url WHERE rowid=@id";
                        var updId = update.Parameters.Add("@id", DbType.Int64);
                        var updPath = update.Parameters.Add("@path", DbType.String);
                        var updCreated = update.Parameters.Add("@created", DbType.String);
                        var updUrl = update.Parameters.Add("@url", DbType.String);

                        delete.Transaction = tx;
                        delete.CommandText = $"DELETE FROM {table} WHERE rowid=@id";
                        var delId = delete.Parameters.Add("@id", DbType.Int64);

                        // Each server entry claims at most one unused local row; used[] prevents
                        // two server entries from updating the same row, and every row left
                        // unclaimed is deleted after the loop.
                        foreach (var item in server)
                        {
                            string name = item.Key.name, url = item.Key.url, newCreated = item.Value;
                            int match = -1;
                            if (oldByKey.TryGetValue((name, url), out var candidates))
                                foreach (int candidate in candidates)
                                    if (!used[candidate])
                                    {
                                        // Among several unused rows with the same (name, url),
                                        // prefer one whose local file exists on disk; if both or
                                        // neither exist, prefer the one with the newer created.
                                        // Ties keep the earliest-read row.
                                        if (match < 0) match = candidate;
                                        else
                                        {
                                            bool candidateExists = !IsHttpUrl(oldRows[candidate].path) && File.Exists(oldRows[candidate].path);
                                            bool matchExists = !IsHttpUrl(oldRows[match].path) && File.Exists(oldRows[match].path);
                                            if ((candidateExists && !matchExists) ||
                                                (candidateExists == matchExists && IsIncomingCreatedNewer(oldRows[candidate].created, oldRows[match].created)))
                                                match = candidate;
                                        }
                                    }
                                        
                            // Fallback match by name alone, only when the name is unambiguous on
                            // both sides: one distinct URL on the server and exactly one local row
                            // with that name. This lets a row that predates remote_url be adopted
                            // instead of deleted and reinserted.
                            if (match < 0 && serverNameCount[name] == 1 &&
                                oldByName.TryGetValue(name, out var nameMatches) && nameMatches.Count == 1 && !used[nameMatches[0]])
                                match = nameMatches[0];

                            if (match < 0)
                            {
                                // A newly added track stores the server URL both as path and as
                                // remote_url; a null created becomes DBNull.
                                insName.Value = name; insPath.Value = url; insCreated.Value = (object)newCreated ?? DBNull.Value; insUrl.Value = url;
                                await insert.ExecuteNonQueryAsync(); added++;
                            }
                            else
                            {
                                used[match] = true;
                                var row = oldRows[match];
                                // The row's known remote URL follows the same rule as the index:
                                // remote_url first, then an http(s) path. A row with neither never
                                // counts as urlChanged.
                                string remote = !string.IsNullOrEmpty(row.remote) ? row.remote :
                                    (IsHttpUrl(row.path) ? row.path : null);
                                bool urlChanged = remote != null && !string.Equals(remote, url, StringComparison.Ordinal);
                                bool newerServer = IsIncomingCreatedNewer(newCreated, row.created);
                                // Only a non-URL, non-blank path that exists as a file counts as
                                // downloaded locally.
                                bool localExists = !IsHttpUrl(row.path) && !string.IsNullOrWhiteSpace(row.path) && File.Exists(row.path);

                                // Локальный файл существует в пределах того же remote_url — сервер дату не обновил.
                                // Не сбрасываем локальный path на URL, дату и remote_url из сервера держим.
                                string pathForUpdate = (!newerServer && !urlChanged && localExists) ? row.path : url;

                                // invalidated counts tracks whose local copy is stale (newer
                                // server date or different URL); it is only reported in the log as
                                // needDownload.
                                if (newerServer || urlChanged) invalidated++;
                                // The UPDATE runs only when path, created or remote_url actually
                                // differ, so an unchanged playlist produces no writes inside the
                                // transaction.
                                if (!string.Equals(row.path, pathForUpdate, StringComparison.Ordinal) ||
                                    !string.Equals(row.created, newCreated, StringComparison.Ordinal) ||
                                    !string.Equals(row.remote, url, StringComparison.Ordinal))
                                {
                                    updId.Value = row.id; updPath.Value = pathForUpdate;
                                    updCreated.Value = (object)newCreated ?? DBNull.Value; updUrl.Value = url;
                                    await update.ExecuteNonQueryAsync(); updated++;
                                }
                            }

                            processed++;
                            // Every 500 processed entries the code hops to the main thread to
                            // update the UI label, since Unity UI objects are touched only there,
                            // then returns to the thread pool. The transaction stays open across
                            // these hops.
                            if (processed % 500 == 0)
                            {
                                await UniTask.SwitchToMainThread();
                                if (ApplicationData.StringInfo != null)
                                    ApplicationData.StringInfo.text = $"Синхронизация web коллекции... {processed}/{server.Count}";
                                await UniTask.SwitchToThreadPool();
                            }
                        }

                        // Deletion runs after all matching, so a row is removed only if no server
                        // entry claimed it. Example: 3 local rows, 2 matched, gives 1 deleted.
                        for (int i = 0; i < oldRows.Count; i++)
                        {
                            if (used[i]) continue;
                            delId.Value = oldRows[i].id;
                            await delete.ExecuteNonQueryAsync();
                            removed++;
                        }

                        // Commit only after inserts, updates and deletes all succeed; an exception
                        // before this disposes the transaction uncommitted, leaving the local list
                        // unchanged.
                        tx.Commit();
                        await UniTask.SwitchToMainThread();
                        UnityEngine.Debug.Log($"[{tableName}] WEB sync: server={server.Count}, added={added}, updated={updated}, removed={removed}, needDownload={invalidated}");
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        private static bool IsHttpUrl(string? path) =>
            !string.IsNullOrWhiteSpace(path) &&
            (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
             path.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Doubles ']' so the name can be placed inside [ ] brackets. A null name gives "".
        /// </summary>
        private static string EscapeTableName(string? tableName) =>
            tableName?.Replace("]", "]]") ?? "";

        /// <summary>
        /// Produces an index-name fragment: every non letter/digit becomes '_'. Example: "my
        /// list-1" becomes "my_list_1". Empty or null gives "tbl".
        /// </summary>
        private static string NormalizeSqlIdentifier(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "tbl";

            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s)
                sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            return sb.ToString();

        }
        /// <summary>
        /// Определяет, новее ли входная дата создания, чем дата в базе данных.
        /// </summary>
        /// <param name="incomingCreated">Входная дата создания в формате строки.</param>
        /// <param name="dbCreated">Дата создания в базе данных в формате строки.</param>
        /// <returns>True, если входная дата новее или дата в базе нулевая/некорректная; иначе False.</returns>
        private static bool IsIncomingCreatedNewer(string incomingCreated, string dbCreated)
        {
            // An unparseable incoming date never counts as newer, while a missing or unparseable
            // stored date is always overwritten by a parseable incoming one.
            if (!TryParseCreated(incomingCreated, out var inDt))
                return false;
            if (!TryParseCreated(dbCreated, out var dbDt))
                return true; // в БД нет/не распарсилось — обновляем

            return inDt > dbDt;
        }

        /// <summary>
        /// Пытается распарсить строку даты в DateTime.
        /// Поддерживает формат yyyy-MM-dd HH:mm:ss и стандартные форматы InvariantCulture.
        /// </summary>
        /// <param name="s">Строка для парсинга.</param>
        /// <param name="dt">Результат парсинга в формате DateTime.</param>
        /// <returns>True, если парсинг успешен; иначе False.</returns>
        private static bool TryParseCreated(string s, out DateTime dt)
        {
            dt = default;

            if (string.IsNullOrWhiteSpace(s))
                return false;

            // 1) Формат веб-сервера "YYYY-MM-DD HH:MM:SS" — строго
            string[] fmts =
            {
                "yyyy-MM-dd HH:mm:ss",
            };
            // The strict server format is tried first; the general invariant parse is the
            // fallback. Both assume local time, so values without a zone compare in local time.
            if (DateTime.TryParseExact(s.Trim(), fmts,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces |
                    System.Globalization.DateTimeStyles.AssumeLocal, out dt))
                return true;

            // 2) На всякий случай (ISO 8601 / RFC3339)
            return DateTime.TryParse(s,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces |
                    System.Globalization.DateTimeStyles.AssumeLocal, out dt);
        }

        /// <summary>
        /// Удаляет трек из указанной таблицы по совпадению пути.
        /// </summary>
        /// <param name="tableName">Имя таблицы для удаления трека.</param>
        /// <param name="path">Путь трека для удаления.</param>
        /// <returns>UniTask, завершающийся после удаления.</returns>
        public static async UniTask DeleteTrack(string tableName, string path)
        {
            if (isBusy || string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(path))
            {
                Debug.LogWarning($"DeleteTrack: Неверные параметры или операция уже выполняется");
                return;
            }

            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $@"
                            DELETE FROM [{EscapeTableName(tableName)}]
                            WHERE path = @path";
                        cmd.Parameters.AddWithValue("@path", path);
                        
                        int rowsAffected = await cmd.ExecuteNonQueryAsync();
                        Debug.Log($"DeleteTrack: Удалено {rowsAffected} записей с path = {path} в таблице {tableName}");
                    }
                }
            }
            catch (Exception ex)
            {
                await UniTask.SwitchToMainThread();
                Debug.LogError($"Ошибка при удалении трека из таблицы {tableName}: {ex.Message}");
                throw;
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Обновляет путь трека в указанной таблице.
        /// </summary>
        /// <param name="tableName">Имя таблицы для обновления.</param>
        /// <param name="targetPath">Путь трека для поиска.</param>
        /// <param name="newPath">Новый путь трека.</param>
        /// <returns>UniTask, завершающийся после обновления.</returns>
        public static async UniTask ChangePath(string tableName, string targetPath, string newPath)
        {
            if (isBusy || string.IsNullOrWhiteSpace(tableName) || 
                string.IsNullOrWhiteSpace(targetPath) || string.IsNullOrWhiteSpace(newPath))
            {
                Debug.LogWarning($"ChangePath: Неверные параметры или операция уже выполняется");
                return;
            }

            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $@"
                            UPDATE [{EscapeTableName(tableName)}]
                            SET path = @newPath
                            WHERE path = @targetPath";
                        cmd.Parameters.AddWithValue("@newPath", newPath);
                        cmd.Parameters.AddWithValue("@targetPath", targetPath);
                        
                        int rowsAffected = await cmd.ExecuteNonQueryAsync();
                        Debug.Log($"ChangePath: Обновлено {rowsAffected} записей в таблице {tableName}");
                    }
                }
            }
            catch (Exception ex)
            {
                await UniTask.SwitchToMainThread();
                Debug.LogError($"Ошибка при обновлении пути в таблице {tableName}: {ex.Message}");
                throw;
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Создает таблицу в базе данных SQLite и добавляет в нее треки.
        /// </summary>
        /// <param name="tableName">Имя таблицы для создания.</param>
        /// <param name="paths">Список путей для добавления.</param>
        /// <returns>UniTask, который завершается после создания таблицы и добавления треков.</returns>
        public static async UniTask CreateTable(string tableName, List<string>? paths)
        {
            // Conversion runs before the busy check, so a null paths list throws even when the
            // call would otherwise be skipped.
            List<(string name, string path, string created)> tracks = ToTrackList(paths);
            if (isBusy || string.IsNullOrWhiteSpace(tableName))
                return;

            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $@"
                            CREATE TABLE IF NOT EXISTS [{EscapeTableName(tableName)}] (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                name TEXT NOT NULL,
                                path TEXT NOT NULL,
                                videopath TEXT DEFAULT ''
                            )";
                        await cmd.ExecuteNonQueryAsync();
                    }

                    if (tracks != null && tracks.Count > 0)
                    {
                        await AddTracksInternal(conn, tableName, tracks);
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Удаляет таблицу из базы данных SQLite.
        /// </summary>
        /// <param name="tableName">Имя таблицы для удаления.</param>
        /// <returns>UniTask, который завершается после удаления таблицы.</returns>
        /// <remarks>
        /// Метод устанавливает флаг isBusy = true перед выполнением операций для предотвращения параллельных вызовов.
        /// После завершения флаг сбрасывается в false. Если tableName является null или пустой, метод возвращается без выполнения.
        /// Таблица удаляется с помощью DROP TABLE IF EXISTS, чтобы избежать ошибки, если таблица не существует.
        /// </remarks>
        public static async UniTask DeleteTable(string tableName)
        {
            if (isBusy || string.IsNullOrWhiteSpace(tableName))
                return;

            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"DROP TABLE IF EXISTS [{EscapeTableName(tableName)}]";
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Асинхронно очищает все записи в указанной таблице.
        /// </summary>
        /// <param name="tableName">Имя таблицы для очистки.</param>
        /// <returns>Задача UniTask, представляющая асинхронную операцию.</returns>
        ///<remarks>Метод устанавливает флаг isBusy = true перед выполнением операций для предотвращения параллельных вызовов.
        /// После завершения флаг сбрасывается в false.
        /// </remarks>
        public static async UniTask ClearTable(string tableName)
        {
            if (isBusy || string.IsNullOrWhiteSpace(tableName))
                return;

            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"DELETE FROM [{EscapeTableName(tableName)}]";
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Добавляет список треков в указанную таблицу базы данных SQLite.
        /// </summary>
        /// <param name="tableName">Имя таблицы, в которую добавляются треки.</param>
        /// <param name="tracks">Список треков на добавление.</param>
        /// <returns>UniTask, который завершается после добавления треков.</returns>
        /// <remarks>
        /// Если tableName является null или пустой, метод завершается без выполнения.
        /// Во время выполнения флаг isBusy устанавливается в true, а после завершения сбрасывается в false.
        /// </remarks>
        public static UniTask AddTracks(string tableName, List<(string name, string path, string created)> tracks)
            => AddTracksInternal(tableName, tracks);

        /// <summary>
        /// Добавляет список треков в указанную таблицу базы данных SQLite.
        /// </summary>
        /// <param name="tableName">Имя таблицы, в которую добавляются треки.</param>
        /// <param name="tracks">Список треков на добавление.</param>
        /// <returns>UniTask, который завершается после добавления треков.</returns>
        /// <remarks>
        /// Если tableName является null или пустой, метод завершается без выполнения.
        /// Во время выполнения флаг isBusy устанавливается в true, а после завершения сбрасывается в false.
        /// </remarks>
        public static UniTask AddTracks(string tableName, List<(string name, string path)> tracks)
            => AddTracksInternal(tableName, ToTrackList(tracks));

        /// <summary>
        /// Добавляет список треков в указанную таблицу базы данных SQLite.
        /// </summary>
        /// <param name="tableName">Имя таблицы, в которую добавляются треки.</param>
        /// <param name="paths">Список путей треков на добавление.</param>
        /// <returns>UniTask, который завершается после добавления треков.</returns>
        /// <remarks>
        /// Если tableName является null или пустой, метод завершается без выполнения.
        /// Во время выполнения флаг isBusy устанавливается в true, а после завершения сбрасывается в false.
        /// </remarks>
        public static UniTask AddTracks(string tableName, List<string>? paths)
            => AddTracksInternal(tableName, ToTrackList(paths));

        /// <summary>
        /// Добавляет трек в указанную таблицу базы данных SQLite.
        /// </summary>
        /// <param name="tableName">Имя таблицы, в которую добавляется трек.</param>
        /// <param name="name">Название трека.</param>
        /// <param name="path">Путь трека.</param>
        /// <returns>UniTask, который завершается после добавления трека.</returns>
        /// <remarks>
        /// Если tableName является null или пустой, метод завершается без выполнения.
        /// Во время выполнения флаг isBusy устанавливается в true, а после завершения сбрасывается в false.
        /// </remarks>
        public static UniTask AddTracks(string tableName, string name, string path)
            => AddTracksInternal(tableName, ToTrackList(name, path));

        /// <summary>
        /// Добавляет трек в указанную таблицу базы данных SQLite.
        /// </summary>
        /// <param name="tableName">Имя таблицы, в которую добавляется трек.</param>
        /// <param name="path">Путь трека.</param>
        /// <returns>UniTask, который завершается после добавления трека.</returns>
        /// <remarks>
        /// Если tableName является null или пустой, метод завершается без выполнения.
        /// Во время выполнения флаг isBusy устанавливается в true, а после завершения сбрасывается в false.
        /// </remarks>
        public static UniTask AddTracks(string tableName, string path)
            => AddTracksInternal(tableName, ToTrackList(path));

        private static async UniTask AddTracksInternal(string tableName, List<(string name, string path, string created)> tracks)
        {
            if (isBusy || string.IsNullOrWhiteSpace(tableName))
                return;

            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    await AddTracksInternal(conn, tableName, tracks);
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Runs on a connection the caller already opened and holds isBusy for; it does not check
        /// or set the flag itself.
        /// </summary>
        private static async UniTask AddTracksInternal(SqliteConnection conn, string tableName, List<(string name, string path, string created)> tracks)
        {
            await EnsureCreatedColumnExists(conn, tableName);

            // All inserts share one transaction: either every track is added or, on failure, none
            // are and the exception is rethrown.
            using (SqliteTransaction transaction = conn.BeginTransaction())
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    try
                    {
                        // videopath is not set here and falls back to the column default where the
                        // table defines one.
                        cmd.CommandText = $"INSERT INTO [{EscapeTableName(tableName)}] (name, path, created) VALUES (@name, @path, @created)";

                        var nameParam = cmd.Parameters.Add("@name", DbType.String);
                        var pathParam = cmd.Parameters.Add("@path", DbType.String);
                        var createdParam = cmd.Parameters.Add("@created", DbType.String);

                        foreach ((string name, string path, string created) in tracks)
                        {
                            nameParam.Value = name;
                            pathParam.Value = path;
                            createdParam.Value = created;
                            await cmd.ExecuteNonQueryAsync();
                        }

                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        private static async UniTask EnsureCreatedColumnExists(SqliteConnection conn, string tableName)
        {
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = $@"
                SELECT COUNT(*) 
                FROM pragma_table_info(@tableName) 
                WHERE name = 'created'";
                cmd.Parameters.AddWithValue("@tableName", tableName);

                int columnExists = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                if (columnExists == 0)
                {
                    cmd.CommandText = $"ALTER TABLE [{EscapeTableName(tableName)}] ADD COLUMN created TEXT DEFAULT NULL";
                    cmd.Parameters.Clear();
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        private static async UniTask EnsureRemoteIdColumnExistsAsync(SqliteConnection conn, string tableName)
        {
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"PRAGMA table_info([{EscapeTableName(tableName)}]);";
                bool hasRemoteId = false;

                using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        string columnName = reader["name"]?.ToString();
                        if (string.Equals(columnName, "remote_id", StringComparison.OrdinalIgnoreCase))
                        {
                            hasRemoteId = true;
                            break;
                        }
                    }
                }

                if (!hasRemoteId)
                {
                    using (SqliteCommand alterCmd = conn.CreateCommand())
                    {
                        alterCmd.CommandText = $"ALTER TABLE [{EscapeTableName(tableName)}] ADD COLUMN remote_id TEXT;";
                        await alterCmd.ExecuteNonQueryAsync();
                    }
                }
            }
        }

        private static async UniTask EnsureRemoteIdUniqueIndexAsync(SqliteConnection conn, string tableName)
        {
            // Index names from different tables can collide when they normalize to the same
            // string, because the normalization loses characters.
            string idx = "idx_" + NormalizeSqlIdentifier(tableName) + "_remote_id";
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"CREATE UNIQUE INDEX IF NOT EXISTS [{idx}] ON [{EscapeTableName(tableName)}] (remote_id);";
                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Преобразует список путей в список кортежей, где каждый кортеж содержит имя файла, путь и пустую дату.
        /// </summary>
        /// <param name="paths">Список путей для преобразования.</param>
        /// <returns>Список кортежей (string song, string path, string date).</returns>
        public static List<(string name, string path, string created)> ToTrackList(List<string>? paths)
        {
            List<(string name, string path, string created)> list = new List<(string name, string path, string created)>();

            // A null list throws on enumeration despite the nullable annotation.
            foreach (string path in paths)
            {
                // Name includes the extension here, while the single-path overload strips it.
                string name = Path.GetFileName(path);
                list.Add((name, path, null));
            }

            return list;
        }

        /// <summary>
        /// Преобразует строку названия и строку пути в список с одним кортежем.
        /// </summary>
        /// <param name="name">Строка названия для преобразования.</param>
        /// <param name="path">Строка пути для преобразования.</param>
        /// <returns>Список с одним кортежем (string name, string path).</returns>
        public static List<(string name, string path, string created)> ToTrackList(string name, string path)
            => new List<(string name, string path, string created)> { (name, path, null) };

        /// <summary>
        /// Преобразует список кортежей (название, путь) в список треков с пустой датой создания.
        /// </summary>
        /// <param name="tracks">Список кортежей для преобразования.</param>
        /// <returns>Список кортежей (string song, string path, string date).</returns>
        public static List<(string name, string path, string created)> ToTrackList(List<(string name, string path)> tracks)
            => GetNewList(tracks);

        /// <summary>
        /// Преобразует строку пути в список с одним кортежем, содержащим название файла без расширения и путь.
        /// </summary>
        /// <param name="path">Строка пути для преобразования.</param>
        /// <returns>Список с одним кортежем (string name, string path).</returns>
        public static List<(string name, string path, string created)> ToTrackList(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path);

            return new List<(string name, string path, string created)>
            {
                (name, path, null)
            };
        }

        /// <summary>
        /// Получает все треки из указанной таблицы.
        /// </summary>
        public static async UniTask<List<(string name, string path, string created)>?> GetTracksAsync(string tableName)
        {
            if (isBusy || string.IsNullOrWhiteSpace(tableName))
                return null;

            isBusy = true;
            try
            {
                await UniTask.SwitchToThreadPool();

                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    // Creates the table if it is missing, so reading a nonexistent playlist
                    // returns an empty list and leaves a new table behind.
                    await EnsureTableWithCreatedColumnAsync(conn, tableName);

                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $@"
                            SELECT name, path, created 
                            FROM [{EscapeTableName(tableName)}]
                            ORDER BY name";

                        List<(string name, string path, string created)> tracks = new List<(string name, string path, string created)>();

                        using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // A NULL name or path in a row throws from GetString, aborting the
                                // whole read.
                                string songName = reader.GetString(0);
                                string songPath = reader.GetString(1);
                                string? songCreated = reader.IsDBNull(2) ? null : reader.GetString(2);
                                tracks.Add((songName, songPath, songCreated));
                            }
                        }

                        return tracks;
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }




        /// <summary>
        /// Проверяет наличие дополнительного поля в таблице.
        /// </summary>
        private static async UniTask EnsureTableWithCreatedColumnAsync(SqliteConnection conn, string tableName)
        {
            try
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    // Сначала проверяем существование таблицы
                    cmd.CommandText = @"
                SELECT name FROM sqlite_master 
                WHERE type='table' AND name=@tableName";
                    cmd.Parameters.AddWithValue("@tableName", tableName);

                    object tableResult = await cmd.ExecuteScalarAsync();

                    // Если таблица не существует, создаем её
                    if (tableResult == null)
                    {
                        // The same columns as a table created by CreateTable.
                        cmd.CommandText = $@"
                    CREATE TABLE [{EscapeTableName(tableName)}] (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        name TEXT NOT NULL,
                        path TEXT NOT NULL,
                        created TEXT DEFAULT NULL,
                        videopath TEXT DEFAULT ''
                    )";
                        cmd.Parameters.Clear();
                        await cmd.ExecuteNonQueryAsync();
                        return; // Таблица создана с нужными колонками
                    }
                }

                // Если таблица существует, проверяем колонку
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $@"
                SELECT COUNT(*) 
                FROM pragma_table_info(@tableName) 
                WHERE name = 'created'";
                    cmd.Parameters.AddWithValue("@tableName", tableName);

                    int columnExists = Convert.ToInt32(await cmd.ExecuteScalarAsync());

                    if (columnExists == 0)
                    {
                        cmd.CommandText = $@"
                    ALTER TABLE [{EscapeTableName(tableName)}] 
                    ADD COLUMN created TEXT DEFAULT NULL";
                        cmd.Parameters.Clear();
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the SELECT that follows will surface any real problem.
                Debug.LogError($"Error ensuring created column exists: {ex.Message}");
            }
        }



        /// <summary>
        /// Обновляет путь трека в таблице, используя старый путь (без создания таблицы).
        /// </summary>
        public static async UniTask UpdatePathByOldPath(string tableName, string oldPath, string newPath)
        {
            if (isBusy || string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath))
                return;

            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = $"UPDATE [{EscapeTableName(tableName)}] SET path = @newPath WHERE path = @oldPath";
                        cmd.Parameters.Add("@newPath", DbType.String).Value = newPath;
                        cmd.Parameters.Add("@oldPath", DbType.String).Value = oldPath;

                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }
    }

    /// <summary>
    /// Статический класс для работы с плейлистами в SQLite базе данных.
    /// Обеспечивает создание таблицы и хранение сведений о плейлистах.
    /// </summary>
    public static class PlaylistsInfo
    {
        // Путь к файлу базы данных (в постоянной директории устройства)
        public static string connectionString;
        // Флаг для блокировки повторных запусков
        public static bool isBusy = false;

        /// <summary>
        /// The static constructor creates the table before the first caller goes on, without
        /// taking isBusy, so that caller finds both the table and the flag free.
        /// </summary>
        static PlaylistsInfo()
        {
            connectionString = "URI=file:" + Application.persistentDataPath + "/playlists.db";
            using (SqliteConnection conn = new SqliteConnection(connectionString))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                conn.Open();
                cmd.CommandText = CreateTableSql;
                cmd.ExecuteNonQuery();
            }
        }

        private const string CreateTableSql = @"
                            CREATE TABLE IF NOT EXISTS PlaylistsInfo (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                NameTable TEXT NOT NULL,
                                DateOfEnd TEXT,
                                Type INTEGER NOT NULL,
                                url TEXT,
                                login TEXT,
                                password TEXT
                            )";

        /// <summary>
        /// Создаёт таблицу PlaylistsInfo в базе данных, если она не существует.
        /// </summary>
        public static async UniTask CreateTable()
        {
            if (isBusy)
                return;

            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = CreateTableSql;
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Добавляет запись о плейлисте в базу данных
        /// </summary>
        /// <param name="name">Название плейлиста</param>
        /// <param name="type">Тип (0=локальный, 1=веб)</param>
        /// <param name="date">Дата создания/окончания</param>
        /// <param name="url">URL (для типа 1)</param>
        /// <param name="login">Логин (для типа 1)</param>
        /// <param name="password">Пароль (для типа 1)</param>
        public static async UniTask AddPlaylistInfo(
            string name,
            int type,
            string? date = null,
            string? url = null,
            string? login = null,
            string? password = null)
        {
            if (isBusy)
                return;

            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();

                    // Проверяем существование записи с таким именем
                    using (SqliteCommand checkCmd = conn.CreateCommand())
                    {
                        checkCmd.CommandText = "SELECT COUNT(*) FROM PlaylistsInfo WHERE NameTable = @name";
                        // An empty name becomes NULL, which never equals anything in SQL, so the
                        // count is 0 for an empty name.
                        checkCmd.Parameters.Add("@name", DbType.String).Value = ToDbValue(name);

                        int count = Convert.ToInt32(await checkCmd.ExecuteScalarAsync());
                        // A name that already exists is silently skipped; this overload does not
                        // update the existing record.
                        if (count > 0)
                            return; // Уже существует, выходим
                    }

                    // Вставляем новую запись
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                            INSERT INTO PlaylistsInfo (NameTable, DateOfEnd, Type, url, login, password)
                            VALUES (@name, @date, @type, @url, @login, @password)";
                        
                        cmd.Parameters.Add("@name", DbType.String).Value = ToDbValue(name);
                        cmd.Parameters.Add("@date", DbType.String).Value = ToDbValue(date);
                        cmd.Parameters.Add("@type", DbType.Int32).Value = type;
                        cmd.Parameters.Add("@url", DbType.String).Value = ToDbValue(url);
                        cmd.Parameters.Add("@login", DbType.String).Value = ToDbValue(login);
                        cmd.Parameters.Add("@password", DbType.String).Value = ToDbValue(password);

                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Добавляет запись о плейлисте в базу данных используя объект PlaylistInfo
        /// </summary>
        /// <param name="playlistInfo">Объект с информацией о плейлисте</param>
        public static async UniTask AddPlaylistInfo(PlaylistInfo playlistInfo)
        {
            // Unlike the overload above, this one does not check for an existing name, so
            // duplicates can be inserted.
            if (isBusy)
                return;

            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();

                    // Вставляем новую запись
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                            INSERT INTO PlaylistsInfo (NameTable, DateOfEnd, Type, url, login, password)
                            VALUES (@name, @date, @type, @url, @login, @password)";
                        
                        cmd.Parameters.Add("@name", DbType.String).Value = ToDbValue(playlistInfo.Name);
                        cmd.Parameters.Add("@date", DbType.String).Value = ToDbValue(playlistInfo.Date);
                        cmd.Parameters.Add("@type", DbType.Int32).Value = playlistInfo.Type;
                        cmd.Parameters.Add("@url", DbType.String).Value = ToDbValue(playlistInfo.Url);
                        cmd.Parameters.Add("@login", DbType.String).Value = ToDbValue(playlistInfo.Login);
                        cmd.Parameters.Add("@password", DbType.String).Value = ToDbValue(playlistInfo.Password);

                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Удаляет плейлист из базы данных по имени
        /// </summary>
        /// <param name="name">Название плейлиста</param>
        public static async UniTask DeletePlaylistInfo(string name)
        {
            if (isBusy)
                return;

            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();

                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM PlaylistsInfo WHERE NameTable = @name";
                        cmd.Parameters.AddWithValue("@name", name);
                        await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Получает информацию о плейлисте из базы данных по имени.
        /// </summary>
        /// <param name="name">Название таблицы / плейлиста.</param>
        /// <returns>UniTask<PlaylistInfo?> — объект с данными или null, если не найдено.</returns>
        public static async UniTask<PlaylistInfo?> GetPlaylistInfo(string name)
        {
            if (isBusy || string.IsNullOrWhiteSpace(name))
                return null;

            isBusy = true;

            try
            {
                await UniTask.SwitchToThreadPool();

                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();

                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                            SELECT NameTable, Type, DateOfEnd, url, login, password
                            FROM PlaylistsInfo 
                            WHERE NameTable = @name
                            LIMIT 1";

                        cmd.Parameters.Add("@name", DbType.String).Value = name;

                        using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            if (await reader.ReadAsync())
                            {
                                // Column order in the SELECT must match these ordinals; a NULL
                                // NameTable or Type would throw here.
                                return new PlaylistInfo(
                                    reader.GetString(0),           // Name
                                    reader.GetInt32(1),            // Type
                                    reader.IsDBNull(2) ? null : reader.GetString(2), // DateOfEnd
                                    reader.IsDBNull(3) ? null : reader.GetString(3), // url
                                    reader.IsDBNull(4) ? null : reader.GetString(4), // login
                                    reader.IsDBNull(5) ? null : reader.GetString(5)  // password
                                );
                            }
                        }
                    }
                }

                return null;
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Возвращает все плейлисты из таблицы PlaylistsInfo.
        /// </summary>
        /// <returns>UniTask<List<PlaylistInfo>?> — список плейлистов или null, если база занята.</returns>
        public static async UniTask<List<PlaylistInfo>?> GetAllPlaylistsInfo()
        {
            if (isBusy)
                return null;

            isBusy = true;

            try
            {
                await UniTask.SwitchToThreadPool();

                using (SqliteConnection conn = new SqliteConnection(connectionString))
                {
                    await conn.OpenAsync();

                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                            SELECT NameTable, Type, DateOfEnd, url, login, password
                            FROM PlaylistsInfo";

                        List<PlaylistInfo> playlists = new List<PlaylistInfo>();

                        using (DbDataReader reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                playlists.Add(new PlaylistInfo(
                                    reader.GetString(0),                       // Name
                                    reader.GetInt32(1),                        // Type
                                    reader.IsDBNull(2) ? null : reader.GetString(2), // DateOfEnd
                                    reader.IsDBNull(3) ? null : reader.GetString(3), // url
                                    reader.IsDBNull(4) ? null : reader.GetString(4), // login
                                    reader.IsDBNull(5) ? null : reader.GetString(5)  // password
                                ));
                            }
                        }

                        return playlists;
                    }
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }
    }

    public class Playlist
    {
        public bool complete { get; private set; }

        public PlaylistInfo playlistInfo;
        public List<(string name, string path, string created)> list;

        public Playlist(PlaylistInfo _playlistInfo, List<(string name, string path)> _list)
        {
            playlistInfo = _playlistInfo;
            list = PlaylistStatic.GetNewList(_list);
            complete = true;
        }

        public Playlist(PlaylistInfo _playlistInfo, List<(string name, string path, string created)> _list)
        {
            playlistInfo = _playlistInfo;
            list = _list;
            complete = true;
        }

        public Playlist(string _name)
        {
            playlistInfo = new PlaylistInfo(_name, 0);
            list = PlaylistStatic.GetNewList(new List<(string name, string path)>());
            complete = true;
        }

        public Playlist(string _name, string path)
        {
            playlistInfo = new PlaylistInfo(_name, 2, path);

            // This constructor does not set complete, so it stays false.
            List<string> files = ApplicationData.collectionController.FindAllKfnFiles(path);
            list = PlaylistStatic.GetNewList(new List<(string name, string path)>());
            // Overwrites the empty list built on the previous line.
            list = PlaylistStatic.ToTrackList(files);
        }

        public async UniTask InitializePlaylistAsync()
        {
            try
            {
                Debug.Log($"[InitPlaylist] Name='{playlistInfo.Name}', tracks={list?.Count ?? 0}");
                // The existence check opens its own connection and does not take isBusy.
                using (SqliteConnection conn = new SqliteConnection(PlaylistsInfo.connectionString))
                {
                    await conn.OpenAsync();

                    // Проверяем, существует ли плейлист
                    using (SqliteCommand checkCmd = conn.CreateCommand())
                    {
                        checkCmd.CommandText = "SELECT COUNT(*) FROM PlaylistsInfo WHERE NameTable = @name";
                        checkCmd.Parameters.Add("@name", DbType.String).Value = ToDbValue(playlistInfo.Name);

                        int count = Convert.ToInt32(await checkCmd.ExecuteScalarAsync());
                        if (count > 0)
                        {
                            Debug.LogWarning($"[InitPlaylist] Плейлист с именем '{playlistInfo.Name}' уже существует в базе данных.");
                            return; // Плейлист с таким именем уже существует
                        }
                    }
                }

                // A table with this name is created before the info row is added. CreateTable and
                // AddPlaylistInfo each return silently when busy, so each step waits for its
                // database first.
                await UniTask.WaitUntil(() => !SQL.isBusy);
                await SQL.PlaylistStatic.CreateTable(playlistInfo.Name, list);
                await UniTask.WaitUntil(() => !PlaylistsInfo.isBusy);
                await SQL.PlaylistsInfo.AddPlaylistInfo(playlistInfo);
                complete = true;
            }
            catch (Exception ex)
            {
                await UniTask.SwitchToMainThread();
                Debug.LogError($"Ошибка инициализации плейлиста: {ex.Message}");
                throw;
            }
        }


        public Playlist(string _name, IEnumerable<(string name, string path)> initialTracks)
        {
            playlistInfo = new PlaylistInfo(_name, 0);
            list = PlaylistStatic.GetNewList(new List<(string name, string path)>(initialTracks));
        }

        /// <summary>
        /// list stays null for a web playlist until LoginAndLoadDataAsync fills it.
        /// </summary>
        public Playlist(string _url, string _login, string _password, string _name)
        {
            playlistInfo = new PlaylistInfo(_name, 1, null, _url, _login, _password);
        }

        public Playlist(string _url, string _login, string _password, string _name, bool _sftp)
        {
            playlistInfo = new PlaylistInfo(_name, 2, null, _url, _login, _password);
        }

        [System.Serializable]
        public class TrackData
        {
            public string name;
            public string path;
            public string created;
        }

        [System.Serializable]
        public class AuthResponse
        {
            public string respName;
            public string respDate;
            public List<TrackData> respList;
        }

        public async UniTask LoginAndLoadDataAsync()
        {
            try
            {
                Debug.Log(playlistInfo.Login);
                Debug.Log(playlistInfo.Url);

                WWWForm form = new WWWForm();
                form.AddField("username", playlistInfo.Login ?? "");
                form.AddField("password", playlistInfo.Password ?? "");
                form.AddField("device_id", SystemInfoHelper.GetDeviceUniqueID());
                form.AddField("device_info", SystemInfoHelper.GetSystemSummary());

                using (UnityEngine.Networking.UnityWebRequest www = UnityEngine.Networking.UnityWebRequest.Post(playlistInfo.Url, form))
                {
                    await www.SendWebRequest().ToUniTask();

                    if (www.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
                    {
                        string jsonResponse = www.downloadHandler.text;
                        Debug.Log(jsonResponse);
                        AuthResponse response = JsonUtility.FromJson<AuthResponse>(jsonResponse);

                        // Сервер по контракту всегда возвращает непустой список; иначе ответ повреждён,
                        // а локального удаления по нему быть не должно.
                        if (response?.respList == null || response.respList.Count == 0)
                            throw new InvalidDataException("Сервер не вернул непустой respList; сохранён прежний веб-плейлист.");
                        // JsonUtility создаёт объект даже из произвольного HTML -> null у name/path.
                        foreach (var t in response.respList)
                            if (t == null || string.IsNullOrWhiteSpace(t.name) || string.IsNullOrWhiteSpace(t.path))
                                throw new InvalidDataException("Сервер вернул повреждённую запись (name/path); веб-плейлист не изменён.");

                        if (response != null)
                        {
                            // Server date overwrites Date, but isOutdated is computed only in the
                            // constructor and is not refreshed.
                            playlistInfo.Date = response.respDate;

                            // The server name is used only when no local name is set.
                            if (string.IsNullOrWhiteSpace(playlistInfo.Name))
                                playlistInfo.Name = response.respName;

                            list = new List<(string name, string path, string created)>();
                            foreach (TrackData track in response.respList)
                            {
                                list.Add((track.name, track.path, track.created));
                            }

                            Debug.Log("Авторизация успешна!");
                            ApplicationData.StringInfo.text = "Авторизация успешна!";
                        }
                        else
                        {
                            Debug.LogError("Ошибка десериализации ответа");
                            ApplicationData.StringInfo.text = "Ошибка обработки ответа сервера";
                            list = null;
                        }
                    }
                    else
                    {
                        Debug.LogError($"Ошибка авторизации: {www.error}");
                        ApplicationData.StringInfo.text = $"Ошибка авторизации: {www.error}";
                        list = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"Исключение при авторизации: {ex.Message}");
                ApplicationData.StringInfo.text = "Ошибка при авторизации";
                list = null;
            }
        }


        public void AddTracks(string path)
        {
            List<string> files = ApplicationData.collectionController.FindAllKfnFiles(path);
            // Assumes list is not null; on a playlist built from login data this throws until
            // loading succeeds.
            list.AddRange(PlaylistStatic.ToTrackList(files));
        }

        public void AddTracks(List<string> paths)
        {
            list.AddRange(PlaylistStatic.ToTrackList(paths));
        }

        public void AddTracks(List<(string name, string path)> values)
        {
            list.AddRange(PlaylistStatic.GetNewList(values));
        }

    }
    #nullable restore

    public class PlaylistInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// Only the constructors set Type; the date string given to the full constructor determines
        /// isOutdated once.
        /// </summary>
        public int Type { get; private set; } // 0 — локальный, 1 — веб, 2 - sftp
        public string? Url { get; private set; }
        public string? Login { get; private set; }
        public string? Password { get; private set; }
        public string? Date;

        public bool isOutdated { get; private set; }

        /// <summary>
        /// A null name throws; every other constructor shares this rule.
        /// </summary>
        public PlaylistInfo(string name, int type)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Type = type;
        }

        public PlaylistInfo(string name, int type, string url)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Url = url;
            Type = type;

        }

        public PlaylistInfo(
            string name,
            int type,
            string? date,
            string? url,
            string? login,
            string? password) : this(name, type)
        {
            Date = date;
            Url = url;
            Login = login;
            Password = password;

            isOutdated = IsDateOutdated(date);
        }

        /// <summary>
        /// Проверяет, истекла ли дата (если дата сегодняшняя - не истекла)
        /// </summary>
        /// <param name="dateStr">Строка с датой в разных форматах</param>
        /// <returns>true если дата истекла, false если дата актуальна</returns>
        private static bool IsDateOutdated(string? dateStr)
        {
            // An empty or unparseable date is treated as not expired.
            if (string.IsNullOrEmpty(dateStr))
                return false;

            // Only day.month.year with a dot separator is accepted. Example: "5.03.2024" parses,
            // "2024-03-05" does not and counts as current.
            if (!DateTime.TryParseExact(dateStr, 
                new[] { "d.MM.yyyy", "dd.MM.yyyy" }, 
                System.Globalization.CultureInfo.InvariantCulture, 
                System.Globalization.DateTimeStyles.None, 
                out DateTime inputDate))
                return false;

            // Дата истекла если она раньше сегодняшней
            return inputDate < DateTime.Today;
        }
    }
}
