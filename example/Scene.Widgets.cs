// Interface widgets of the main scene: the settings button and tabs, the marquee line, texts localized by the English flag and clickable links.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;

public static partial class Scene
{
    public static TabsController SettingsTabs;
    public static Button[] TabButtons;
    public static Canvas[] Tabs;
    public static TextMeshProUGUI SettingsTitle;
    public static Text LanguageLabel;
    public static TextMeshProUGUI SiteUrl;
    public static TextMeshProUGUI AboutLinks;
    public static Button SettingsButton;
    public static TextMarquee Marquee;

    static partial void BuildWidgets()
    {
        // Бегущая строка вверху экрана
        var bar = Child(MainCanvas.gameObject, "MarqueeBar");
        Place(bar, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -20f), new Vector2(0f, 40f));
        var line = Tmp(bar, "MarqueeText", "Добро пожаловать на караоке! Закажите песню у ведущего.", Vector2.zero, new Vector2(100f, 30f));
        line.raycastTarget = false;
        Marquee = line.gameObject.AddComponent<TextMarquee>();
        Set(UnityEngine.Object.FindObjectOfType<CommandLine>(true), "_marqueeText", line.gameObject);

        // Кнопка настроек в верхней панели, правее поиска: открывает панель, как её связывает инспектор
        SettingsButton = UiButton(MainCanvas.gameObject, "SettingsButton", "Настройки", Vector2.zero);
        Place(SettingsButton.gameObject, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(720f, -20f), new Vector2(220f, 32f));
        Localize(SettingsButton.gameObject, "Settings");
        SettingsButton.onClick.AddListener(() => Settings.SetActive(true));
        SettingsButton.onClick.AddListener(Collection.FlagOpenSettings);

        // Настройки: заголовок, кнопки вкладок и вкладки
        SettingsTitle = Tmp(Settings, "Title", "Настройки", new Vector2(0f, 500f), new Vector2(600f, 50f));
        Localize(SettingsTitle.gameObject, "Settings");

        var buttons = Child(Settings, "TabButtons", typeof(Canvas));
        Place(buttons, Vector2.zero, new Vector2(0.2f, 0.9f), Vector2.zero, Vector2.zero);
        var tabs = Child(Settings, "Tabs", typeof(Canvas));
        Place(tabs, new Vector2(0.2f, 0f), new Vector2(1f, 0.9f), Vector2.zero, Vector2.zero);
        string[,] names = { { "Основные", "General" }, { "Коллекции", "Collections" }, { "О программе", "About" } };
        TabButtons = new Button[names.GetLength(0)];
        Tabs = new Canvas[names.GetLength(0)];
        for (int i = 0; i < TabButtons.Length; i++)
        {
            TabButtons[i] = UiButton(buttons, "TabButton" + i, names[i, 0], new Vector2(0f, 200f - i * 60f));
            Localize(TabButtons[i].gameObject, names[i, 1]);
            var tab = Child(tabs, names[i, 1] + "Tab", typeof(Canvas));
            Stretch(tab);
            Tabs[i] = tab.GetComponent<Canvas>();
        }

        var language = Child(Tabs[0].gameObject, "LanguageLabel", typeof(Text));
        Place(language, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 300f), new Vector2(600f, 40f));
        LanguageLabel = language.GetComponent<Text>();
        LanguageLabel.text = "Язык интерфейса: русский";
        Localize(language, "Interface language: English");

        // Кнопки вкладки коллекций, как их связывает инспектор
        var collections = Tabs[1].gameObject;
        (string ru, string en, UnityEngine.Events.UnityAction action)[] actions =
        {
            ("Добавить web-коллекцию", "Add web collection", Collection.AddExtHttp),
            ("Добавить SFTP-коллекцию", "Add SFTP collection", Collection.AddExtFtp),
            ("Обновить коллекции", "Update collections", Collection.RefreshAllExternalPlaylists),
            ("Экспорт базы в CSV", "Export base to CSV", Collection.ExportAllMusicBaseToCsv)
        };
        for (int i = 0; i < actions.Length; i++)
        {
            var button = UiButton(collections, "CollectionAction" + i, actions[i].ru, new Vector2(0f, 300f - i * 60f));
            Localize(button.gameObject, actions[i].en);
            button.onClick.AddListener(actions[i].action);
        }

        var about = Tabs[2].gameObject;
        SiteUrl = Tmp(about, "SiteUrl", "https://example.com/karaoke", new Vector2(0f, 300f), new Vector2(600f, 40f));
        SiteUrl.gameObject.AddComponent<ClickTMPToOpenURL>();
        AboutLinks = Tmp(about, "Links", "Сайт: <link=\"https://example.com/karaoke\">example.com</link>, помощь: <link=\"https://example.com/karaoke/help\">help</link>",
            new Vector2(0f, 240f), new Vector2(900f, 40f));
        AboutLinks.gameObject.AddComponent<TMP_LinkOpener>();

        SettingsTabs = Settings.AddComponent<TabsController>();
        Set(SettingsTabs, "canvasOfTabs", tabs.GetComponent<Canvas>());
        Set(SettingsTabs, "canvasOfButtons", buttons);
        Set(SettingsTabs, "settingsCanvas", Settings);
    }

    private static void Localize(GameObject target, string english) => Set(target.AddComponent<LocalizedByEnglishFlag>(), "englishText", english);
}
