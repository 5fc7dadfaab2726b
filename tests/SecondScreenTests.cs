/*
 * Tests the second-screen controls on a simulated host whose display count, window size and input
 * each test sets. The scene is loaded with a number of monitors and a saved monitor choice, then
 * driven through the top-bar button, the mirror button, the monitor dropdown, Escape and
 * double-clicks. A display counts as off when its rendering width is 1.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class SecondScreenTests : TestBase
{
    private const string MirrorBackground = "Black Background / Double Click";
    private static readonly Vector2 Center = new Vector2(900, 450);
    private static bool ButtonActive => InitUIToolkit.Instance.secscreenBtn.ClassListContains("active");
    private static Canvas KaraokeCanvas => Scene.SecondScreenCanvas;
    private static (int, int, FullScreenMode) Window => (Screen.width, Screen.height, Screen.fullScreenMode);

    /// <summary>The scene with the given monitors and the saved monitor choice, its Start run, in a 1800x900 window.</summary>
    private static void Load(int displays, int monitor)
    {
        Host.SetDisplayCount(displays);
        PlayerPrefs.SetInt("NumSecondScreen", monitor);
        Scene.Load();
        Host.Frame();
        // Windowed asserts expect this 1800x900 size back after full screen.
        Host.SetScreenSize(1800, 900);
    }

    private static void ClickSecondScreenButton()
    {
        // A screen point in the top-right corner; the frame lets the click take effect.
        Host.Click(new Vector2(1700, 20));
        Host.Frame();
    }

    /// <summary>The mirror button beside the monitor choice, in the opened settings.</summary>
    private static void ClickMirrorButton()
    {
        // Raycasts only reach the button while settings are active, so the panel is opened around
        // the click.
        Scene.Settings.SetActive(true);
        Vector2 at = Scene.MirrorButton.transform.position;
        Host.UiClick(FrontAt(at), at);
        Scene.Settings.SetActive(false);
    }

    private static GameObject FrontAt(Vector2 point)
    {
        var hits = new List<RaycastResult>();
        // RaycastAll sorts hits front to back, so the first is what a click there reaches.
        EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = point }, hits);
        return hits.Count > 0 ? hits[0].gameObject : null;
    }

    [Fact]
    public void Button_WithSecondMonitorChosen_TurnsSecondDisplayOnAndOff()
    {
        Load(2, 1);
        Assert.Equal(1, Scene.ScreenDropdown.value);

        ClickSecondScreenButton();
        // Turning on activates display 1 at 1920 px and moves the canvas there; turning off leaves
        // width 1.
        Assert.True(Display.displays[1].active);
        Assert.Equal(1920, Display.displays[1].renderingWidth);
        Assert.Equal(1, KaraokeCanvas.targetDisplay);
        Assert.True(ButtonActive);

        ClickSecondScreenButton();
        Assert.Equal(1, Display.displays[1].renderingWidth);
        Assert.False(ButtonActive);
    }

    [Theory]
    [InlineData(1, 0)]
    [InlineData(2, 0)]
    public void Button_WithoutSecondMonitor_TogglesFullscreenAndEscapeLeavesIt(int displays, int monitor)
    {
        Load(displays, monitor);

        ClickSecondScreenButton();
        // With monitor choice 0, on one display or two, the button toggles 1920x1080 full screen
        // on the main window and moves the canvas to display 0 and back to 1; Escape also leaves
        // full screen, and no extra display is activated.
        Assert.Equal((1920, 1080, FullScreenMode.FullScreenWindow), Window);
        Assert.Equal(0, KaraokeCanvas.targetDisplay);

        ClickSecondScreenButton();
        Assert.Equal((1800, 900, FullScreenMode.Windowed), Window);
        Assert.Equal(1, KaraokeCanvas.targetDisplay);

        ClickSecondScreenButton();
        Host.KeyDown(KeyCode.Escape);
        Host.Frame();
        Assert.Equal((1800, 900, FullScreenMode.Windowed), Window);
        Assert.Equal(1, KaraokeCanvas.targetDisplay);
        Assert.DoesNotContain(Display.displays.Skip(1), d => d.active);
    }

    [Fact]
    public void MonitorChoice_IsSavedMovesTheCanvasAndMonitorOneTurnsSecondDisplayOff()
    {
        Load(3, 0);
        Assert.Equal(new[] { "Монитор 1", "Монитор 2", "Монитор 3" }, Scene.ScreenDropdown.options.Select(o => o.text));

        // With the second screen on, choosing value 2 saves the choice, moves the canvas and swaps
        // which display renders at 1920; choosing value 0 turns it off.
        Scene.ScreenDropdown.value = 1;
        ClickSecondScreenButton();
        Scene.ScreenDropdown.value = 2;
        Assert.Equal(2, PlayerPrefs.GetInt("NumSecondScreen", -1));
        Assert.Equal(2, KaraokeCanvas.targetDisplay);
        Assert.Equal((1, 1920), (Display.displays[1].renderingWidth, Display.displays[2].renderingWidth));

        Scene.ScreenDropdown.value = 0;
        Assert.Equal(0, PlayerPrefs.GetInt("NumSecondScreen", -1));
        Assert.Equal(1, Display.displays[2].renderingWidth);
        Assert.False(ButtonActive);
    }

    [Fact]
    public void Disconnect_MovesCanvasToMainMonitor_ReconnectRestoresSecondScreenAndMirror()
    {
        Load(2, 1);
        ClickSecondScreenButton();
        Scene.SecondScreen.ToggleMirrorMode();
        Host.Frame();

        // Losing display 2 moves the canvas home and clears button and mirror mode; reconnecting
        // restores all three.
        Host.SetDisplayCount(1);
        Host.Frame();
        Assert.Equal(0, KaraokeCanvas.targetDisplay);
        Assert.False(ButtonActive);
        Assert.False(Scene.SecondScreen.IsMirrorModeActive);

        Host.SetDisplayCount(2);
        Host.Frame();
        Assert.Equal(1, KaraokeCanvas.targetDisplay);
        Assert.Equal(1920, Display.displays[1].renderingWidth);
        Assert.True(ButtonActive);
        Assert.True(Scene.SecondScreen.IsMirrorModeActive);
    }

    [Theory]
    [InlineData("double click")]
    [InlineData("escape")]
    [InlineData("monitor 1")]
    public void MirrorMode_ShowsPictureOnMainMonitorUntilEnded(string end)
    {
        Load(2, 1);
        ClickMirrorButton();
        Assert.True(ButtonActive);
        // The black background is frontmost at the window centre; its RawImage shares the karaoke
        // picture's texture at 1600x900, the 900 px height times 16/9. Full screen follows a frame
        // later.
        var background = FrontAt(Center);
        Assert.Equal(MirrorBackground, background.name);
        var picture = background.GetComponentInChildren<RawImage>();
        Assert.Same(Scene.KaraokePicture.texture, picture.texture);
        Assert.Equal((1600f, 900f), (picture.rectTransform.rect.width, picture.rectTransform.rect.height));
        Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
        Host.Frame();
        Assert.Equal((1920, 1080, FullScreenMode.FullScreenWindow), Window);

        // Every end path must leave mirror mode, restore the window and remove the background.
        if (end == "double click")
        {
            Host.UiClick(background, Center);
            Host.UiClick(background, Center);
        }
        else if (end == "escape") Host.KeyDown(KeyCode.Escape);
        else Scene.ScreenDropdown.value = 0;
        Host.Frame();

        Assert.False(Scene.SecondScreen.IsMirrorModeActive);
        Assert.Equal((1800, 900, FullScreenMode.Windowed), Window);
        Assert.NotEqual(MirrorBackground, FrontAt(Center)?.name);
    }

    [Fact]
    public void MirrorButton_WithMonitorOneChosen_IsRefused()
    {
        Load(2, 0);
        // The warning is logged in Russian; mirror mode stays off.
        ClickMirrorButton();
        Assert.False(Scene.SecondScreen.IsMirrorModeActive);
        Assert.Contains("Warning: Зеркалирование: выберите подключенный второй монитор.", Host.Logs);
    }

    [Fact]
    public void DoubleClickOnKaraokeCanvas_TogglesSecondDisplay()
    {
        Load(2, 1);
        ClickSecondScreenButton();
        // Thirty frames pass before the clicks at the 1920x1080 display's centre; only the second
        // click turns the display off.
        Host.RunFrames(30);
        var picture = Scene.KaraokePicture.gameObject;

        Host.UiClick(picture, new Vector2(960, 540));
        Host.Frame();
        Assert.True(ButtonActive);
        Host.UiClick(picture, new Vector2(960, 540));
        Host.Frame();
        Assert.False(ButtonActive);
        Assert.Equal(1, Display.displays[1].renderingWidth);
    }
}
