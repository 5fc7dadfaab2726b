/*
 * Tests the settings tabs, the panel divider, the scrolling marquee, texts that follow the English
 * flag, and clickable links. Each test loads the scene and advances it a frame at a time with
 * Host. It clicks or drags through Host's UI input, or sets private fields by name through
 * Scene.Set. It then checks component state, logs, the URLs Host records as opened and the
 * exceptions it caught.
 */
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;

public class WidgetTests : TestBase
{
    /// <summary>
    /// Light marks the selected tab button and Grey the unselected ones, as the first tab test
    /// asserts.
    /// </summary>
    private static readonly Color Light = new Color(0.84f, 0.84f, 0.84f), Grey = new Color(0.79f, 0.79f, 0.79f);

    private static void OpenSettings()
    {
        Scene.Load();
        Scene.Settings.SetActive(true);
        // One frame passes so the settings objects are running before a test clicks them or reads
        // their texts.
        Host.Frame();
    }

    /// <summary>
    /// Clicks the component's own game object at its world position.
    /// </summary>
    private static void Click(Component c) => Host.UiClick(c.gameObject, c.transform.position);

    // ---- TabsController ----

    [Fact]
    public void Tabs_ButtonShowsItsTabAndHidesTheOthers()
    {
        OpenSettings();
        Click(Scene.TabButtons[2]);
        // Hidden tabs stay active in the hierarchy; they are hidden through their CanvasGroup with
        // alpha 0, no interaction and no raycast blocking.
        for (int i = 0; i < 3; i++)
        {
            var group = Scene.Tabs[i].GetComponent<CanvasGroup>();
            bool shown = i == 2;
            Assert.True(Scene.Tabs[i].gameObject.activeInHierarchy);
            Assert.Equal((shown ? 1f : 0f, shown, shown), (group.alpha, group.interactable, group.blocksRaycasts));
            Assert.Equal(shown ? Light : Grey, Scene.TabButtons[i].image.color);
        }
    }

    [Theory]
    [InlineData(2, 2, true)]   // a canvas nested in a tab is not a tab
    [InlineData(2, 1, false)]
    public void Tabs_PairOnlyEqualCountsOfButtonsAndDirectChildTabs(int buttonCount, int tabCount, bool wired)
    {
        var root = new GameObject("Tabs");
        // The root stays inactive so both private fields are set before the controller is enabled
        // on activation.
        root.SetActive(false);
        var buttons = new GameObject("Buttons");
        buttons.transform.SetParent(root.transform);
        var tabs = new GameObject("TabCanvas", typeof(Canvas));
        tabs.transform.SetParent(root.transform);
        var button = Enumerable.Range(0, buttonCount).Select(_ => new GameObject("B", typeof(Image), typeof(Button)).GetComponent<Button>()).ToArray();
        foreach (var b in button) b.transform.SetParent(buttons.transform);
        var tab = Enumerable.Range(0, tabCount).Select(_ => new GameObject("T", typeof(Canvas))).ToArray();
        foreach (var t in tab) t.transform.SetParent(tabs.transform);
        // This canvas sits under the first tab, not directly under the tab canvas, so with two
        // buttons there are still exactly two tabs and wiring succeeds.
        new GameObject("Nested", typeof(Canvas)).transform.SetParent(tab[0].transform);
        var controller = root.AddComponent<TabsController>();
        Scene.Set(controller, "canvasOfTabs", tabs.GetComponent<Canvas>());
        Scene.Set(controller, "canvasOfButtons", buttons);
        root.SetActive(true);
        Host.Frame();
        Click(button[1]);

        // When the counts differ, the controller logs this error and clicks change nothing.
        Assert.Equal(!wired, Host.Logs.Contains("Error: В настройках число кнопок не соответтвует числу вкладок"));
        Assert.Equal(wired ? Light : Color.white, button[1].image.color);
        // A missing CanvasGroup counts as alpha 1, so an unwired tab stays visible; in the wired
        // case clicking button 1 hides tab 0.
        Assert.Equal(wired ? 0f : 1f, tab[0].GetComponent<CanvasGroup>()?.alpha ?? 1f);
    }

    // ---- CanvasDivider ----

    [Theory]
    [InlineData(false, 480f, 0.25f)]
    [InlineData(false, 10f, 0.05f)]
    [InlineData(false, 1910f, 0.95f)]
    [InlineData(true, 810f, 0.75f)]
    [InlineData(true, 1070f, 0.95f)]
    public void Divider_DragMovesTheSplitWithin5And95Percent(bool vertical, float to, float split)
    {
        Scene.Load();
        Host.Frame();
        Scene.Collection.OpenKaraokeEditor(NewFile("a.lrc", "[00:01.00]<00:01.00>la<00:02.00>"));
        Scene.Set(Scene.PanelDivider, "_isVertical", vertical);
        var divider = (RectTransform)Scene.PanelDivider.transform;
        // The drag starts at the centre of a 1920 by 1080 screen. Horizontally, 480 gives 480/1920
        // = 0.25, while 10 and 1910 are clamped to 0.05 and 0.95. Vertically, 810/1080 gives 0.75.
        Host.UiDrag(divider.gameObject, new Vector2(960, 540), vertical ? new Vector2(960, to) : new Vector2(to, 540));

        var a = Scene.EditorTimelinePanel;
        var b = Scene.EditorFullTextPanel;
        var text = (RectTransform)Scene.EditorFullText.transform;
        if (vertical)
        {
            Assert.Equal((new Vector2(0, split), Vector2.one), (a.anchorMin, a.anchorMax));
            Assert.Equal((Vector2.zero, new Vector2(1, split)), (b.anchorMin, b.anchorMax));
            Assert.Equal(1080 * split, divider.position.y, 2);
            // The timeline panel takes the part above the split. With a split of 0.75 it is 270
            // high, and the text is 810 - 40 = 770 high.
            Assert.Equal((1080 * (1 - split), 1080 * split - 40), (a.rect.height, text.rect.height));
        }
        else
        {
            Assert.Equal((Vector2.zero, new Vector2(split, 1)), (a.anchorMin, a.anchorMax));
            Assert.Equal((new Vector2(split, 0), Vector2.one), (b.anchorMin, b.anchorMax));
            Assert.Equal(1920 * split, divider.position.x, 2);
            // With a split of 0.25 the timeline is 480 wide and the text 1440 - 80 = 1360 wide.
            Assert.Equal((1920 * split, 1920 * (1 - split) - 80), (a.rect.width, text.rect.width));
        }
    }

    // ---- TextMarquee ----

    private static RectTransform MarqueeRect => (RectTransform)Scene.Marquee.transform;
    private static float X => MarqueeRect.anchoredPosition.x;
    private static float TextWidth => MarqueeRect.rect.width;

    /// <summary>Half-second frames: the 2 s delays last 4 frames, the text moves 25 units a frame.</summary>
    private static void LoadMarquee()
    {
        Scene.Load();
        Time.frameLength = 0.5f;
    }

    [Fact]
    public void Marquee_ScrollsAfterStartDelayWaitsAtEndAndStartsAgainFromTheRight()
    {
        LoadMarquee();
        // The three start-delay frames keep the text at the bar's right edge; the fourth frame
        // moves it 25 units.
        Host.RunFrames(3);
        Assert.Equal(1920f, X);
        Host.Frame();
        Assert.Equal(1895f, X);
        Assert.Equal(55 * 12 + 12, TextWidth);     // 55 characters of 12 units, plus padding

        // The text has fully left when X equals minus its width. Three waiting frames follow, then
        // one frame returns it to 1920, and the delay runs again before it moves.
        Until(() => X == -TextWidth, "the text leaves on the left");
        Host.RunFrames(3);
        Assert.Equal(-TextWidth, X);
        Host.Frame();
        Assert.Equal(1920f, X);
        Host.RunFrames(4);
        Assert.Equal(1895f, X);
    }

    [Fact]
    public void Marquee_PauseStopRestartSetTextWidthAndNoLoop()
    {
        LoadMarquee();
        Host.RunFrames(5);
        // Three delay frames and two moves of 25 units give 1920 - 50 = 1870.
        Assert.Equal(1870f, X);
        Scene.Marquee.Pause();
        Host.RunFrames(2);
        Assert.Equal(1870f, X);
        Scene.Marquee.Play();
        Host.Frame();
        // Play resumes without a new start delay, so one frame moves it to 1845.
        Assert.Equal(1845f, X);

        Scene.Marquee.Stop();
        Host.RunFrames(6);
        // Stop puts the text back at 1920, and it stays there across frames until Restart runs the
        // delay again.
        Assert.Equal(1920f, X);
        Scene.Marquee.Restart();
        Host.RunFrames(4);
        Assert.Equal(1895f, X);

        Scene.Marquee.SetText("Hi");
        // SetText resizes at once to 2 characters of 12 units plus 12 of padding, which is 36, and
        // resets X to 1920.
        Assert.Equal((2 * 12 + 12f, 1920f), (TextWidth, X));

        var bar = (RectTransform)MarqueeRect.parent;
        bar.sizeDelta = new Vector2(-1520, bar.sizeDelta.y);    // 400 wide
        Scene.Set(Scene.Marquee, "loop", false);
        // Without looping, the text stops at -36, its own width off the left edge, and waits
        // there.
        Until(() => X == -36f, "the text leaves on the left");
        Host.RunFrames(10);
        Assert.Equal(-36f, X);
        Scene.Marquee.Restart();
        // Restart starts from the bar's current width of 400 rather than from 1920.
        Assert.Equal(400f, X);
    }

    // ---- LocalizedByEnglishFlag ----

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Localized_TextsFollowTheEnglishFlag(bool english)
    {
        ApplicationData.ENGLISH = english;
        OpenSettings();
        string[] Texts() => new[] { Scene.SettingsTitle.text, Scene.LanguageLabel.text, Scene.TabButtons[2].GetComponentInChildren<TMP_Text>().text };
        var en = new[] { "Settings", "Interface language: English", "About" };
        var ru = new[] { "Настройки", "Язык интерфейса: русский", "О программе" };
        Assert.Equal(english ? en : ru, Texts());

        ApplicationData.ENGLISH = !english;
        // While settings are shown, one frame is enough for the texts to follow a flag change.
        Host.Frame();
        Assert.Equal(english ? ru : en, Texts());

        Scene.Settings.SetActive(false);
        ApplicationData.ENGLISH = english;
        Scene.Settings.SetActive(true);
        // Texts follow a flag changed while settings were hidden as soon as they are re-enabled,
        // with no frame in between.
        Assert.Equal(english ? en : ru, Texts());
    }

    // ---- ClickTMPToOpenURL, TMP_LinkOpener ----

    private static Vector2 CharCenter(TMP_Text text, int index)
    {
        var c = text.textInfo.characterInfo[index];
        // The centre of the character is the midpoint of its bottom-left and top-right corners,
        // moved to the text's world position.
        return (Vector2)text.transform.position + ((Vector2)c.bottomLeft + (Vector2)c.topRight) / 2f;
    }

    [Fact]
    public void Links_ClickOpensTheUrlOrTheLinkUnderThePointer()
    {
        OpenSettings();
        Click(Scene.TabButtons[2]);
        Click(Scene.SiteUrl);
        var links = Scene.AboutLinks;
        Host.UiClick(links.gameObject, CharCenter(links, 0));                                   // "Сайт:"
        // Clicks the second character of the link at index 1.
        Host.UiClick(links.gameObject, CharCenter(links, links.textInfo.linkInfo[1].linkTextfirstCharacterIndex + 1));

        // Only two URLs are opened: one by the site URL text and one by link 1, so the click on
        // character 0 opens nothing.
        Assert.Equal(new[] { "https://example.com/karaoke", "https://example.com/karaoke/help" }, Host.OpenedUrls);
        Assert.Empty(Host.Exceptions);
    }
}
