/*
 * The constructor starts a thread-pool read that builds localized detail lines: collection, date,
 * size, then duration and media tags through TagLib. The read stores the text and then sets
 * loadComplete. StartDialog passes the name and that text to collectionController.InitDialog with
 * the "information" kind. Until loadComplete is true, details is still empty, so callers wait for
 * the flag before calling StartDialog.
 */
using System;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Сведения о треке (коллекция, дата, размер, длительность, теги). Файл читается в пуле потоков;
/// loadComplete становится true, когда всё прочитано, и тогда StartDialog показывает окно.
/// </summary>
public class TrackInfo
{
    /// <summary>
    /// Set once, after details is assigned; never reset.
    /// </summary>
    public bool loadComplete;

    private readonly string created;
    private readonly string teamName;
    private readonly string name;
    private readonly string path;
    private string details = "";

    public TrackInfo(string created, string teamName, string name, string path)
    {
        this.created = created;
        this.teamName = teamName;
        this.name = name;
        this.path = path;
        LoadAsync().Forget();
    }

    private async UniTaskVoid LoadAsync()
    {
        // ReadFile runs off the main thread and returns the finished text.
        details = await UniTask.RunOnThreadPool(ReadFile);
        loadComplete = true;
    }

    private string ReadFile()
    {
        bool en = ApplicationData.ENGLISH;
        var lines = new System.Collections.Generic.List<string>
        {
            (en ? "Collection: " : "Коллекция: ") + (string.IsNullOrEmpty(teamName) ? (en ? "All tracks" : "Все треки") : teamName),
            (en ? "Date: " : "Дата: ") + (string.IsNullOrEmpty(created) ? "—" : created)
        };
        // Lines added before an exception are kept. If FileInfo fails, only the collection and
        // date remain; if TagLib fails, the size stays as well.
        try
        {
            // Example: 1536 bytes shows as "1.5 KB".
            lines.Add((en ? "Size: " : "Размер: ") + $"{new FileInfo(path).Length / 1024.0:0.#} KB");
            var file = TagLib.File.Create(path);
            lines.Add((en ? "Duration: " : "Длительность: ") + file.Properties.Duration.ToString(@"mm\:ss"));
            var tag = file.Tag;
            if (!string.IsNullOrEmpty(tag.Title)) lines.Add((en ? "Title: " : "Название: ") + tag.Title);
            if (tag.Performers.Length > 0) lines.Add((en ? "Artist: " : "Исполнитель: ") + string.Join(", ", tag.Performers));
            if (!string.IsNullOrEmpty(tag.Album)) lines.Add((en ? "Album: " : "Альбом: ") + tag.Album);
            if (tag.Year > 0) lines.Add((en ? "Year: " : "Год: ") + tag.Year);
            if (tag.Genres.Length > 0) lines.Add((en ? "Genre: " : "Жанр: ") + string.Join(", ", tag.Genres));
        }
        catch (Exception ex)
        {
            // Караоке-форматы без медиатегов: остаются коллекция, дата и размер
            Debug.LogWarning($"Track info of {path}: {ex.Message}");
        }
        return string.Join("\n", lines);
    }

    public void StartDialog()
    {
        ApplicationData.collectionController.InitDialog("information", name, details);
    }
}
