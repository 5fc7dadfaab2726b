using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Общие настройки и ссылки приложения. Ссылки на компоненты (collectionController, KARAOKECONTROLLER,
/// secondScreen, viewPrefController, StringInfo) заполняют сами компоненты в Awake/Start.
/// </summary>
public static class ApplicationData
{
    // Язык интерфейса: английский везде, кроме русской системы
    public static bool ENGLISH = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "ru";

    // Строка состояния внизу окна (её передаёт компонент StringInfo)
    public static Text StringInfo;
    public static GameObject currentDialog;

    public static string ProductName = Application.productName;
    public static string CurrentVersion = Application.version;

    // Окно без рамки: второй экран переключает полноэкранный режим, а не оконный
    public static bool STANDALONE = false;

    public static SecondScreen secondScreen;
    public static CollectionController collectionController;
    public static KARAOKECONTROLLER KARAOKECONTROLLER;
    public static ViewPrefController viewPrefController;
    public static List<SQL.Playlist> globalKaraokeLists = new List<SQL.Playlist>();

    // Настройки коллекции
    public static bool doubleClickStartTracks = true;
    public static bool findAllTabs = false;
    public static bool orderToPlaylist = false;
    public static bool DownloadWebPlaylist = true;
    public static bool nowInSettings = false;

    // Настройки караоке-строки
    public static float fontSize = 60f;
    public static TMP_FontAsset fontAsset;
    public static TMP_Text tmp1KaraokeLine;
    public static bool toggleGlow = false;
    public static bool upperCase = false;

    // Адреса сервисов (их читает CommandLine из PlayerPrefs при старте); пустой адрес — сервис не используется
    public static string StatisticsUrl = "";
    public static string NeuroCreatorUrl = "";
    public static NeuroCreator NeuroCreator = new NeuroCreator();
}
