/*
 * Adds two pieces to the app. First, a CollectionController handler that either strips lyrics from
 * an MP3 tag or sends the file to NeuroCreator to generate them. Second, a CommandLine component
 * that sets up each launch. The handler marks the path in _neuroCreatorProcessingPaths for the
 * whole NeuroCreator run, and on every exit it drops the lyrics cache entry and redraws the
 * visible rows for that path. CommandLine.Start forces the ru-RU culture, reads the -mode
 * argument, shows a welcome dialog once per version, loads service URLs from PlayerPrefs and then
 * sends stored statistics.
 */
using ColorPicker;
using Cysharp.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Timers;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;
using Image = UnityEngine.UI.Image;
using Random = UnityEngine.Random;
using SFB;
using B83.Win32;
using SixLabors.ImageSharp;
using Button = UnityEngine.UI.Button;
using NKStudio;
using UDebug = UnityEngine.Debug;
using PaintECG;


public partial class CollectionController : MonoBehaviour
{
    /// <summary>
    /// Each column is pinned to a fixed integer, and None is zero, so a default-initialised value
    /// means no column.
    /// </summary>
    private enum CollectionSortColumn
    {
        None = 0,
        Name = 1,
        Source = 2,
        Type = 3,
        Online = 4,
        Content = 5,
        Favourite = 6
    }

    /// <summary>
    /// Groups the current collection's name and type with the playlists, favourite tracks and
    /// per-path lookup dictionaries, so they travel together as one value.
    /// </summary>
    private struct CollectionSortContext
    {
        public string CurrentCollectionName;
        public int CurrentCollectionType;
        public List<SQL.Playlist> GlobalCollections;
        public List<(string Name, string Path, string Source)> FavouriteTracks;
        public Dictionary<string, string> TrackTypeCacheSnapshot;
        public Dictionary<string, bool> Mp3VocalizeLyricsCacheSnapshot;
        public Dictionary<string, string> DownloadedOnlineCollectionNameSnapshot;
    }

    /// <summary>
    /// haveVocalizeLRC picks the branch: true clears the tag's lyrics, false runs NeuroCreator.
    /// Because the method is async void, callers cannot await it, and it reports results only
    /// through the status text, row labels and dialogs.
    /// </summary>
    private async void ClearOrCreateVocalizeLrc(GameObject menu, VisualElement menuItem, string menuPath, bool haveVocalizeLRC)
    {
        if (haveVocalizeLRC)
        {
            try
            {
                // TagLib reads the tag from disk. Setting Lyrics to an empty string and calling
                // Save writes the emptied tag back into the same file.
                var file = TagLib.File.Create(menuPath);
                if (file != null && file.Tag != null)
                {
                    file.Tag.Lyrics = "";
                    file.Save();
                    // The cache is invalidated and then set to false, so later reads show no
                    // lyrics without opening the file again.
                    InvalidateMp3VocalizeLyricsCache(menuPath);
                    SetMp3VocalizeLyricsCache(menuPath, false);
                    ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "LRC cleared from file" : "LRC очищен из файла";
                    // The row may be showing another path by the time this runs, so its label is
                    // cleared only while it is still bound to menuPath.
                    if (IsItemStillBoundToPath(menuItem, menuPath))
                    {
                        var vocalizedLabel = menuItem.Q<Label>("content-label");
                        if (vocalizedLabel != null)
                            vocalizedLabel.text = "";
                    }
                    buttons[8].gameObject.SetActive(false);
                }
            }
            catch (Exception ex)
            {
                ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? 
                    $"Error clearing LRC: {ex.Message}" : 
                    $"Ошибка при очистке LRC: {ex.Message}";
            }

            // The menu closes whether clearing succeeded or threw, and the return stops the
            // NeuroCreator branch from running as well.
            Destroy(menu);
            return;
        }

        // The path is marked as processing, and its cache entry dropped, before the rows redraw,
        // so visible rows show the in-progress state during the long await.
        _neuroCreatorProcessingPaths.Add(menuPath);
        InvalidateMp3VocalizeLyricsCache(menuPath);
        RefreshVisibleCollectionItemsForPath(menuPath);

        ApplicationData.StringInfo.text = ApplicationData.ENGLISH ? "Processing file by NeuroCreator..." : "Обработка файла в NeuroCreator...";
        // The menu closes before the await, so it does not stay open for the whole run.
        Destroy(menu);
        try
        {
            await ApplicationData.NeuroCreator.SendFile(menuPath);
            bool vocalLrcExists = false;
            // The tag is re-read only when NeuroCreator reported no error; otherwise
            // vocalLrcExists stays false and the cache records no lyrics.
            if (ApplicationData.NeuroCreator.errorMessage == null)
                vocalLrcExists = await RefreshMp3VocalizeLyricsStateAfterWrite(menuPath);
            // The mark is removed before the redraw, so rows stop showing the processing state
            // when they repaint with the new cache value.
            _neuroCreatorProcessingPaths.Remove(menuPath);
            InvalidateMp3VocalizeLyricsCache(menuPath);
            SetMp3VocalizeLyricsCache(menuPath, vocalLrcExists);
            RefreshVisibleCollectionItemsForPath(menuPath);

            if (ApplicationData.NeuroCreator.errorMessage == null)
            {
                // Even without an error, success is reported only if the lyrics were really found
                // in the tag; otherwise a warning is logged.
                ApplicationData.StringInfo.text = vocalLrcExists
                    ? (ApplicationData.ENGLISH ? "Lyric was successfully created by NeuroCreator!" : "Текст песни успешно создан NeuroCreator")
                    : (ApplicationData.ENGLISH ? "NeuroCreator finished, but LRC was not found in the MP3 tag" : "NeuroCreator завершил обработку, но LRC не найден в MP3-теге");
                if (!vocalLrcExists)
                    UnityEngine.Debug.LogWarning($"NeuroCreator finished without error, but Vocalize LRC header was not found in MP3 tag: {menuPath}");
            }
            else
            {
                // On a reported error, the row's online label is set to Error, but only if the row
                // still shows this path.
                if (IsItemStillBoundToPath(menuItem, menuPath))
                {
                    var onlineLabel = menuItem.Q<Label>("online-label");
                    SetCollectionOnlineLabelStatus(onlineLabel, "Error");
                }

                string userErrorMessage = ApplicationData.NeuroCreator.GetUserErrorMessage();
                Instantiate(dialogPrefab, dialogTransform).GetComponent<Dialog>()
                    .Setup(ApplicationData.ENGLISH ? "Error!" : "Ошибка!", userErrorMessage);
                ApplicationData.StringInfo.text = userErrorMessage;
                UnityEngine.Debug.LogError($"NeuroCreator error: {ApplicationData.NeuroCreator.errorMessage}");
            }
        }
        catch (Exception ex)
        {
            // The exception path clears the mark and the cache entry without setting a new value,
            // so the next read works the state out again.
            _neuroCreatorProcessingPaths.Remove(menuPath);
            InvalidateMp3VocalizeLyricsCache(menuPath);
            RefreshVisibleCollectionItemsForPath(menuPath);

            if (IsItemStillBoundToPath(menuItem, menuPath))
            {
                var onlineLabel = menuItem.Q<Label>("online-label");
                SetCollectionOnlineLabelStatus(onlineLabel, "Error");
            }

            ApplicationData.StringInfo.text = ApplicationData.ENGLISH ?
                $"NeuroCreator error: {ex.Message}" :
                $"Ошибка NeuroCreator: {ex.Message}";
            UnityEngine.Debug.LogError(ex);
        }
        finally
        {
            // Runs after every branch, including an exception, so the path always leaves the
            // processing collection.
            _neuroCreatorProcessingPaths.Remove(menuPath);
        }
    }
}


public class CommandLine : MonoBehaviour
{
    [SerializeField]
    private Transform dialogCanvas; // Выберите канвас в инспекторе

    [SerializeField]
    private GameObject dialogPrefab; // Укажите префаб диалога в инспекторе

    [SerializeField]
    private GameObject _logoChooseBtn;

    [SerializeField]
    private GameObject _logoTooggle;

    [SerializeField]
    private GameObject _marqueeTooggle;

    [SerializeField]
    private GameObject _marqueeText;

    private List<GameObject> gameObjects;

    void Start()
    {
        // Принудительно задаём формат даты на "ru-RU"
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("ru-RU");
        // The UI culture is set to ru-RU as well, so formatting and resource lookup follow the
        // same locale.
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo("ru-RU");

        string[] args = Environment.GetCommandLineArgs();

        // Ищем аргументы
        string mode = GetArgumentValue(args, "-mode");

        // mode is null when -mode is absent or is the last argument.
        UDebug.Log("Selected mode: " + mode);
        // The key is the version string itself, so the dialog appears once per version. After
        // SetInt stores it, HasKey is true on later launches until CurrentVersion changes.
        if (!PlayerPrefs.HasKey(ApplicationData.CurrentVersion))
        {
            var dialog = Instantiate(dialogPrefab, dialogCanvas);
            if (ApplicationData.ENGLISH)
            {
                dialog.GetComponent<Dialog>()
            .Setup("Welcome to " + ApplicationData.ProductName + " " + ApplicationData.CurrentVersion, "Hi! " +
            ApplicationData.ProductName + " is ready to use.\n\rEnjoy!",
            2);
            }
            else
            {
                dialog.GetComponent<Dialog>()
            .Setup("Добро пожаловать в " + ApplicationData.ProductName + " " + ApplicationData.CurrentVersion, "Привет! " +
             ApplicationData.ProductName + " готов к работе.\n\rПриятного ипользования!",
              2);
            }
            PlayerPrefs.SetInt(ApplicationData.CurrentVersion, 1);
        }
        // Адреса сервисов — настройки программы (PlayerPrefs); без них сервис не используется
        ApplicationData.StatisticsUrl = PlayerPrefs.GetString(nameof(ApplicationData.StatisticsUrl), "");
        ApplicationData.NeuroCreatorUrl = PlayerPrefs.GetString(nameof(ApplicationData.NeuroCreatorUrl), "");
        // Runs only after both service URLs have been read from PlayerPrefs.
        PlayLogManager.Instance.SendAllStatisticToServer();
    }


    // Проверяет наличие аргумента без значения
    private bool ContainsArgument(string[] args, string argName)
    {
        // Matches whole arguments, ignoring case, so -MODE matches -mode. An empty array returns
        // false.
        foreach (string arg in args)
        {
            if (arg.Equals(argName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    // Ищет аргумент и возвращает следующий за ним элемент
    private string GetArgumentValue(string[] args, string argName)
    {
        for (int i = 0; i < args.Length; i++)
        {
            // The first match wins, and a value is returned only if another element follows. With
            // args {"app","-mode","x"} the result is "x"; with {"app","-mode"} it is null.
            if (args[i].Equals(argName, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                return args[i + 1];
        }
        return null;
    }

}
