/*
 * Sends a UI canvas to a chosen extra monitor, or, when no extra monitor is chosen, shows it
 * fullscreen on the primary monitor, and can mirror the second screen's RenderTexture onto an
 * overlay on the primary display. Each frame, Update polls Display.displays: it rebuilds the
 * monitor dropdown when the count changes, then handles disconnect and reconnect, then keeps the
 * mirror in sync or tears it down. ToggleSecondDisplay is the one switch used by the button,
 * double-click, the Force methods, reconnect and mirror start. A DisplayInfo per display activates
 * a monitor once and "hides" it by shrinking it to 1x1.
 */
using System.Collections;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems; // EventTrigger, PointerEventData
using UnityEngine.UIElements;
using TMPro;
using Button = UnityEngine.UIElements.Button;
using Image = UnityEngine.UI.Image;
using System.Collections.Generic;


public class SecondScreen : MonoBehaviour
{
    private int savedWidth = 1;
    private int savedHeight = 1;
    private bool firstActivate = true;
    private int savedX;
    private int savedY;
    private bool isSecondDisplayActive;
    /// <summary>
    /// Its targetDisplay is moved between the chosen monitor and display 0 as modes change.
    /// </summary>
    [SerializeField] private Canvas canvasSecScreen;
    [SerializeField] private TMP_Dropdown ddChooseScreen;

    [Header("Зеркалирование караоке на основной монитор")]
    [Tooltip("RawImage внутри canvasSecScreen, в котором уже отображается готовая RenderTexture.")]
    [SerializeField] private RawImage mirrorSourceRawImage;
    [Tooltip("При зеркалировании переводить основное окно в полноэкранный режим.")]
    [SerializeField] private bool mirrorFullscreenOnPrimary = true;

    private bool mirrorModeActive;
    /// <summary>
    /// Set when a disconnect ends mirror mode, so that the reconnect path can turn it back on.
    /// </summary>
    private bool restoreMirrorAfterReconnect;
    private Canvas mirrorCanvas;
    private RawImage mirrorOutputRawImage;
    private AspectRatioFitter mirrorAspectFitter;
    private Coroutine primaryFullscreenCoroutine;
    /// <summary>
    /// Primary window state captured when mirroring starts; primaryWindowSaved guards the restore
    /// so it happens only once.
    /// </summary>
    private FullScreenMode savedPrimaryMode;
    private int savedPrimaryWidth;
    private int savedPrimaryHeight;
    private bool primaryWindowSaved;
    private bool wasSecondDisplayActiveBeforeDisconnect;
    /// <summary>
    /// Start overwrites this with the real count, so the first Update does not rebuild the
    /// dropdown.
    /// </summary>
    private int _lastDisplaysCount = -1;
    /// <summary>
    /// Index into Display.displays and displayInfos; 0 is the primary monitor and means "no second
    /// monitor chosen".
    /// </summary>
    private int currentScreen;
    /// <summary>
    /// Window size remembered on entering the fullscreen fallback and restored on leaving it.
    /// </summary>
    private int oldScreenWidth;
    private int oldScreenHeight;
    private float lastClickTime;
    /// <summary>
    /// Two clicks less than 0.3 seconds apart count as a double click.
    /// </summary>
    private const float doubleClickThreshold = 0.3f;
    /// <summary>
    /// True while the fallback mode shows the canvas fullscreen on display 0.
    /// </summary>
    private bool fullscreen;

    [DllImport("MacDisplayScale", EntryPoint = "Mac_GetScreenPointSize")]
    private static extern bool Mac_GetScreenPointSize(int index, out int width, out int height);

    [DllImport("MacDisplayScale", EntryPoint = "Mac_GetScreenScaleFactor")]
    private static extern float Mac_GetScreenScaleFactor(int index);

    /// <summary>
    /// Any exception from the native call, such as a missing library or entry point, is caught and
    /// reported as false, so callers fall back to Unity's own display size.
    /// </summary>
    private static bool TryGetMacScreenPointSize(int index, out int width, out int height)
    {
        width = 0;
        height = 0;
        try
        {
            return Mac_GetScreenPointSize(index, out width, out height);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Kept parallel to Display.displays and rebuilt with the dropdown, so the dropdown value
    /// indexes it directly.
    /// </summary>
    private readonly List<DisplayInfo> displayInfos = new();

    /// <summary>
    /// Runs before Update's mirror check, so restoreMirrorAfterReconnect still sees mirror mode as
    /// on. Because the dropdown was already rebuilt this frame, currentScreen has been re-read from
    /// PlayerPrefs. With a saved choice of 1, it is clamped to 0 while only one display exists and
    /// returns to 1 after reconnect.
    /// </summary>
    private void CheckSecondDisplayStatus()
    {
        if (Display.displays.Length <= 1 && isSecondDisplayActive)
        {
            wasSecondDisplayActiveBeforeDisconnect = true;
            // Captured before SetMirrorMode(false) clears mirrorModeActive.
            restoreMirrorAfterReconnect = mirrorModeActive;
            if (mirrorModeActive)
                SetMirrorMode(false);
            isSecondDisplayActive = false;
            canvasSecScreen.targetDisplay = 0;
            UpdateButtonColor(InitUIToolkit.Instance.secscreenBtn);
        }
        else if (Display.displays.Length > 1 && !isSecondDisplayActive && wasSecondDisplayActiveBeforeDisconnect)
        {
            wasSecondDisplayActiveBeforeDisconnect = false;
            // With the primary monitor chosen there is nothing to reconnect, but the flag is still
            // consumed.
            if (currentScreen != 0)
            {
                ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
                // Mirror mode is restored only if the toggle really switched the display on.
                if (isSecondDisplayActive && restoreMirrorAfterReconnect)
                    SetMirrorMode(true);
            }

            restoreMirrorAfterReconnect = false;
        }
    }

    private void InitScreenDropDown()
    {
        if (!ddChooseScreen)
        {
            Debug.LogWarning("SecondScreen: ddChooseScreen is not assigned.");
            return;
        }

        // Removing the listener before re-adding it keeps repeated rebuilds from stacking
        // handlers.
        ddChooseScreen.onValueChanged.RemoveListener(OnScreenDropdownChanged);
        ddChooseScreen.ClearOptions();
        displayInfos.Clear();
        var options = new List<string>();

        for (var i = 0; i < Display.displays.Length; i++)
        {
            options.Add($"Монитор {i + 1}");
            // Fresh wrappers reset isFirst, so the next ShowDisplay calls Activate again.
            displayInfos.Add(new DisplayInfo(Display.displays[i]));
        }

        ddChooseScreen.AddOptions(options);
        currentScreen = PlayerPrefs.GetInt("NumSecondScreen", 0);
        // The clamped value is not written back. A saved 2 becomes 1 on two monitors, but the
        // stored 2 survives for when a third returns.
        currentScreen = Mathf.Clamp(currentScreen, 0, Display.displays.Length - 1);
        // Sets the value without notifying, so restoring the saved choice does not run
        // OnScreenDropdownChanged.
        ddChooseScreen.SetValueWithoutNotify(currentScreen);
        ddChooseScreen.onValueChanged.AddListener(OnScreenDropdownChanged);
        _lastDisplaysCount = Display.displays.Length;
    }

    private void OnScreenDropdownChanged(int value)
    {
        if (value < 0 || value >= Display.displays.Length)
            return;

        // The mirror needs a non-primary monitor, so it is shut down before the choice changes.
        if (mirrorModeActive && value == 0)
            SetMirrorMode(false);

        // The previously used monitor is shrunk unless it was the primary or no longer exists
        // after a rebuild.
        if (currentScreen != 0 && currentScreen < displayInfos.Count)
            displayInfos[currentScreen].HideDisplay();

        currentScreen = value;
        PlayerPrefs.SetInt("NumSecondScreen", currentScreen);
        // When inactive, only the choice is stored; it takes effect on the next toggle.
        if (isSecondDisplayActive)
        {
            canvasSecScreen.targetDisplay = currentScreen;
            if (currentScreen != 0)
            {
                displayInfos[currentScreen].ShowDisplay(currentScreen);
            }
            else
            {
                NativeDisplayController.HideSecondDisplayUnity();
                isSecondDisplayActive = false;
                UpdateButtonColor(InitUIToolkit.Instance.secscreenBtn);
            }
        }

        Debug.Log($"Выбран экран: {currentScreen}");
    }

    private void Update()
    {
        // Rebuilds first so the status check and mirror check use the new count and the re-read
        // currentScreen.
        if (_lastDisplaysCount != Display.displays.Length)
            InitScreenDropDown();

        CheckSecondDisplayStatus();

        if (mirrorModeActive)
        {
            // While the mirror stays valid, the overlay is re-synced every frame to follow changes
            // to the source's texture, UV rect, color and material.
            if (Display.displays.Length <= 1 || currentScreen == 0 || !isSecondDisplayActive)
                SetMirrorMode(false);
            else
                RefreshMirrorImage();
        }

        // Escape leaves mirror mode first; only without a mirror does it leave the fullscreen
        // fallback.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (mirrorModeActive)
                SetMirrorMode(false);
            else if (fullscreen)
                ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
        }
    }

    public void ToggleSecondDisplay(Button _button = null)
    {
        // Leaving mirror mode first restores the saved primary window before the display state
        // flips.
        if (mirrorModeActive)
            SetMirrorMode(false);

        if (_button == null)
            _button = InitUIToolkit.Instance.secscreenBtn;

        // Real second-monitor path; otherwise the method falls through to the fullscreen fallback
        // on the primary monitor.
        if (Display.displays.Length > 1 && currentScreen != 0)
        {
            // Set in both directions, so a hidden canvas still targets the now 1x1 monitor.
            canvasSecScreen.targetDisplay = currentScreen;
            if (isSecondDisplayActive)
            {
                displayInfos[currentScreen].HideDisplay();
                NativeDisplayController.HideSecondDisplayUnity();
                Debug.Log("Дисплей скрыт.");
            }
            else
            {
                displayInfos[currentScreen].ShowDisplay(currentScreen);
                NativeDisplayController.ShowAllDisplaysUnity();
                Debug.Log("Дисплей активирован.");
            }

            isSecondDisplayActive = !isSecondDisplayActive;
            if (!ApplicationData.STANDALONE)
            {
                ToggleFullscreenWinFalse();
                Screen.fullScreen = false;
            }

            UpdateButtonColor(_button);
            // Returning here skips the fallback and its warning.
            return;
        }

        if (fullscreen)
        {
            // Leaving the fallback sends the canvas to display index 1 and restores the remembered
            // size, windowed or FullScreenWindow depending on ApplicationData.STANDALONE.
            canvasSecScreen.targetDisplay = 1;
            fullscreen = false;
            if (!ApplicationData.STANDALONE)
            {
                Screen.fullScreen = false;
                Screen.SetResolution(oldScreenWidth, oldScreenHeight, FullScreenMode.Windowed);
            }
            else
            {
                Screen.SetResolution(oldScreenWidth, oldScreenHeight, FullScreenMode.FullScreenWindow);
            }
        }
        else
        {
            canvasSecScreen.targetDisplay = 0;
            fullscreen = true;
            // The current size is saved before resizing. For example, a 1280x720 window on a
            // 1920x1080 monitor goes to 1920x1080 and later back to 1280x720.
            oldScreenWidth = Screen.width;
            oldScreenHeight = Screen.height;
            var monitorWidth = Display.displays[0].systemWidth;
            var monitorHeight = Display.displays[0].systemHeight;
            Screen.SetResolution(monitorWidth, monitorHeight, FullScreenMode.FullScreenWindow);
        }

        // Logged on both entering and leaving the fallback.
        Debug.LogWarning("Второй дисплей не найден (или выбран Монитор 1).");
        UpdateButtonColor(_button);
    }

    public bool IsMirrorModeActive => mirrorModeActive;

    public void ToggleMirrorMode()
    {
        SetMirrorMode(!mirrorModeActive);
    }

    public void SetMirrorMode(bool enabled)
    {
        // Repeated calls with the current state do nothing, which makes the many defensive
        // SetMirrorMode(false) calls harmless.
        if (enabled == mirrorModeActive)
            return;

        if (!enabled)
        {
            mirrorModeActive = false;
            if (primaryFullscreenCoroutine != null)
            {
                // Stopping the pending coroutine keeps it from going fullscreen after the mirror
                // has ended.
                StopCoroutine(primaryFullscreenCoroutine);
                primaryFullscreenCoroutine = null;
            }

            if (mirrorCanvas != null)
                Destroy(mirrorCanvas.gameObject);

            mirrorCanvas = null;
            mirrorOutputRawImage = null;
            mirrorAspectFitter = null;

            if (primaryWindowSaved)
            {
                if (savedPrimaryMode == FullScreenMode.Windowed)
                    ToggleFullscreenWinFalse();
                Screen.SetResolution(savedPrimaryWidth, savedPrimaryHeight, savedPrimaryMode);
                primaryWindowSaved = false;
            }

            Debug.Log("Зеркалирование караоке выключено.");
            return;
        }

        if (canvasSecScreen == null || Display.displays.Length <= 1 || currentScreen == 0)
        {
            Debug.LogWarning("Зеркалирование: выберите подключенный второй монитор.");
            return;
        }

        var source = ResolveMirrorSource();
        if (source == null)
        {
            Debug.LogError("Зеркалирование: не найден RawImage с RenderTexture внутри canvasSecScreen. Назначьте Mirror Source Raw Image в инспекторе.");
            return;
        }

        // Saved before ToggleSecondDisplay runs. That call's own SetMirrorMode(false) is a no-op
        // here because mirrorModeActive is still false.
        savedPrimaryWidth = Screen.width;
        savedPrimaryHeight = Screen.height;
        savedPrimaryMode = Screen.fullScreenMode;
        primaryWindowSaved = true;

        if (!isSecondDisplayActive)
            ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);

        // The toggle's effect is checked because it can fail to activate the display, and the
        // saved window state is then discarded.
        if (!isSecondDisplayActive)
        {
            primaryWindowSaved = false;
            Debug.LogWarning("Зеркалирование: второй дисплей не удалось включить.");
            return;
        }

        canvasSecScreen.targetDisplay = currentScreen;
        CreateMirrorCanvas(source);

        // Set after the overlay exists, so Update's per-frame refresh has a target.
        mirrorModeActive = true;

        if (mirrorFullscreenOnPrimary)
            primaryFullscreenCoroutine = StartCoroutine(EnterPrimaryFullscreenNextFrame());

        Debug.Log("Зеркалирование караоке включено: RenderTexture общая для обоих мониторов.");
    }

    private RawImage ResolveMirrorSource()
    {
        // An assigned image is returned only while it holds a RenderTexture; no search replaces
        // it.
        if (mirrorSourceRawImage != null)
            return mirrorSourceRawImage.texture is RenderTexture ? mirrorSourceRawImage : null;

        // The search includes inactive children and caches the first match.
        foreach (var raw in canvasSecScreen.GetComponentsInChildren<RawImage>(true))
        {
            if (raw.texture is RenderTexture)
            {
                mirrorSourceRawImage = raw;
                return raw;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a layered overlay: a canvas on display 0, then a stretched black background that
    /// takes clicks, then a centered RawImage sized by an AspectRatioFitter. The sorting order of
    /// 32000 places it above ordinary overlay canvases there.
    /// </summary>
    private void CreateMirrorCanvas(RawImage source)
    {
        var canvasObject = new GameObject(
            "Vocalize Mirror - Display 1",
            typeof(RectTransform),
            typeof(Canvas),
            typeof(CanvasScaler),
            typeof(GraphicRaycaster));

        mirrorCanvas = canvasObject.GetComponent<Canvas>();
        mirrorCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        mirrorCanvas.targetDisplay = 0;
        mirrorCanvas.sortingOrder = 32000;

        var background = new GameObject(
            "Black Background / Double Click",
            typeof(RectTransform),
            typeof(Image),
            typeof(EventTrigger));
        background.transform.SetParent(canvasObject.transform, false);

        var backgroundRect = background.GetComponent<RectTransform>();
        backgroundRect.anchorMin = Vector2.zero;
        backgroundRect.anchorMax = Vector2.one;
        backgroundRect.offsetMin = Vector2.zero;
        backgroundRect.offsetMax = Vector2.zero;

        var backgroundImage = background.GetComponent<Image>();
        backgroundImage.color = Color.black;
        // Clicks land on the background because the picture on top is not a raycast target, so a
        // double click anywhere exits mirror mode.
        backgroundImage.raycastTarget = true;

        var eventTrigger = background.GetComponent<EventTrigger>();
        var pointerClick = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
        pointerClick.callback.AddListener(data => OnMirrorClick((PointerEventData)data));
        eventTrigger.triggers.Add(pointerClick);

        var outputObject = new GameObject(
            "Shared RenderTexture",
            typeof(RectTransform),
            typeof(RawImage),
            typeof(AspectRatioFitter));
        outputObject.transform.SetParent(background.transform, false);

        var outputRect = outputObject.GetComponent<RectTransform>();
        outputRect.anchorMin = new Vector2(.5f, .5f);
        outputRect.anchorMax = new Vector2(.5f, .5f);
        outputRect.anchoredPosition = Vector2.zero;

        mirrorOutputRawImage = outputObject.GetComponent<RawImage>();
        mirrorOutputRawImage.raycastTarget = false;

        mirrorAspectFitter = outputObject.GetComponent<AspectRatioFitter>();
        // FitInParent makes the picture as large as the background allows at the texture's aspect,
        // leaving black bars elsewhere.
        mirrorAspectFitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;

        RefreshMirrorImage();
    }

    private void RefreshMirrorImage()
    {
        // Nothing to sync before the overlay is built or when no source is resolved.
        if (mirrorOutputRawImage == null || mirrorSourceRawImage == null)
            return;

        // The same texture object is displayed on both monitors; nothing is copied.
        var sharedTexture = mirrorSourceRawImage.texture;
        if (mirrorOutputRawImage.texture != sharedTexture)
            mirrorOutputRawImage.texture = sharedTexture;

        mirrorOutputRawImage.uvRect = mirrorSourceRawImage.uvRect;
        mirrorOutputRawImage.color = mirrorSourceRawImage.color;
        if (mirrorOutputRawImage.material != mirrorSourceRawImage.material)
            mirrorOutputRawImage.material = mirrorSourceRawImage.material;

        // The height check guards the division. For example, 1920x1080 gives about 1.778, and
        // Approximately avoids re-setting an unchanged ratio each frame.
        if (sharedTexture != null && sharedTexture.height > 0 && mirrorAspectFitter != null)
        {
            var ratio = (float)sharedTexture.width / sharedTexture.height;
            if (!Mathf.Approximately(mirrorAspectFitter.aspectRatio, ratio))
                mirrorAspectFitter.aspectRatio = ratio;
        }
    }

    private IEnumerator EnterPrimaryFullscreenNextFrame()
    {
        // Waits one frame so the fullscreen request follows any windowed-mode changes
        // ToggleSecondDisplay made in the same frame, then rechecks that the mirror is still on.
        yield return null;
        if (mirrorModeActive && Display.displays.Length > 1)
        {
            var monitorWidth = Display.displays[0].systemWidth;
            var monitorHeight = Display.displays[0].systemHeight;
            Screen.SetResolution(monitorWidth, monitorHeight, FullScreenMode.FullScreenWindow);
        }
        primaryFullscreenCoroutine = null;
    }

    private void OnMirrorClick(PointerEventData eventData)
    {
        // Uses the event system's click count rather than the timer used for the second-screen
        // canvas.
        if (eventData.clickCount >= 2)
            SetMirrorMode(false);
    }

    public void ForceSecondDisplayOff()
    {
        // Toggles only when either mode is on, so calling this while off changes nothing.
        if (isSecondDisplayActive || fullscreen)
        {
            ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
        }
    }
    
    public void ForceSecondDisplayOn()
    {
        if (!isSecondDisplayActive && !fullscreen)
        {
            ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
        }
    }

    IEnumerator KostylDlyaWindowWithBounds()
    {
        yield return null;
        if (!ApplicationData.STANDALONE && !mirrorModeActive)
        {
            ToggleFullscreenWinFalse();
            Screen.fullScreen = false;
        }
    }

    private void AttachDoubleClickHandler()
    {
        // Without a GraphicRaycaster the canvas receives no pointer events for the EventTrigger.
        if (canvasSecScreen.gameObject.GetComponent<GraphicRaycaster>() == null)
            canvasSecScreen.gameObject.AddComponent<GraphicRaycaster>();

        var eventTrigger = canvasSecScreen.gameObject.GetComponent<EventTrigger>();
        if (eventTrigger == null)
            eventTrigger = canvasSecScreen.gameObject.AddComponent<EventTrigger>();

        // Clearing the triggers keeps a repeated call from adding a second handler.
        eventTrigger.triggers.Clear();

        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.PointerClick;
        entry.callback.AddListener((data) =>
        {
            OnPointerClickDelegate((PointerEventData)data);
        });
        eventTrigger.triggers.Add(entry);
    }

    private void OnPointerClickDelegate(PointerEventData eventData)
    {
        // Clicks are ignored while the canvas targets a non-primary display that is hidden.
        if (canvasSecScreen.targetDisplay != 0 && !isSecondDisplayActive)
            return;

        // Clicks at 5.0 and 5.2 seconds give 0.2 < 0.3, which is a double. Resetting to 0 makes a
        // third click at 5.4 start a new pair instead of toggling again.
        if (Time.time - lastClickTime < doubleClickThreshold)
        {
            HandleDoubleClick();
            lastClickTime = 0;
        }
        else
        {
            lastClickTime = Time.time;
        }
    }

    private void HandleDoubleClick()
    {
        ToggleSecondDisplay(InitUIToolkit.Instance.secscreenBtn);
    }

    /// <summary>
    /// Both classes are cleared first. "active" is added when a second monitor or the fallback
    /// exists and either is on; "error" is added when only one display remains yet the second
    /// display is still flagged active.
    /// </summary>
    private void UpdateButtonColor(Button _button)
    {
        if (_button == null) return;

        _button.RemoveFromClassList("active");
        _button.RemoveFromClassList("error");

        if (Display.displays.Length > 1 || fullscreen)
        {
            if (isSecondDisplayActive || fullscreen)
            {
                _button.AddToClassList("active");
            }
        }
        else
        {
            if (isSecondDisplayActive) _button.AddToClassList("error");
        }
    }

    void Start()
    {
        // Registers this instance globally before building anything, then attaches the click
        // handler and the dropdown.
        ApplicationData.secondScreen = this;
        if (!ApplicationData.STANDALONE) Screen.fullScreen = false;

        AttachDoubleClickHandler();
        InitScreenDropDown();
    }

    void OnDestroy()
    {
        // Tears down the overlay and restores the primary window if the component is destroyed
        // mid-mirror.
        if (mirrorModeActive)
            SetMirrorMode(false);
    }

    public void ToggleFullscreenWinFalse()
    {
        //пустышка
    }

    public void UpdateWindowStyle()
    {
        //пустышка
    }

    /// <summary>
    /// Wraps one Display and caches its system pixel size from when the wrapper was built.
    /// </summary>
    private class DisplayInfo
    {
        private int height;
        private int width;
        private Display display;
        private bool isFirst = true;

        public DisplayInfo(Display _display)
        {
            display = _display;
            height = _display.systemHeight;
            width = _display.systemWidth;
        }

        public void ShowDisplay(int index)
        {
            // Activate is called at most once per wrapper.
            if (isFirst)
            {
                display.Activate();
                isFirst = false;
            }

            // The native point size, when available, is preferred over the cached pixel size.
            if (SecondScreen.TryGetMacScreenPointSize(index, out var nativeW, out var nativeH))
            {
                display.SetParams(nativeW, nativeH, 0, 0);
                return;
            }

            display.SetParams(width, height, 0, 0);
        }

        public void HideDisplay()
        {
            // Shrinks the display's render area to 1x1 at the origin instead of deactivating it.
            display.SetParams(1, 1, 0, 0);
        }
    }
}
