/*
 * Builds three absolutely positioned buttons on the UIDocument root in Awake and attaches their
 * click handlers in Start, which route to the collection controller and the second screen.
 * Captions follow ApplicationData.ENGLISH. The file also adds a blink extension for any
 * VisualElement: a coroutine on a host MonoBehaviour moves the element's opacity down and back up
 * while the element carries the "blink" class.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;

/// <summary>
/// Кнопки верхней панели UI Toolkit: очередь, заказы и второй экран.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class InitUIToolkit : MonoBehaviour
{
    public static InitUIToolkit Instance;

    public Button playlistPlaylistBtn;
    public Button playlistOrderBtn;
    public Button secscreenBtn;

    private void Awake()
    {
        // Each Awake overwrites Instance, so it holds the most recently awoken component.
        Instance = this;
        var root = GetComponent<UIDocument>().rootVisualElement;
        playlistPlaylistBtn = CreateButton(root, "playlist-btn", ApplicationData.ENGLISH ? "Queue" : "Очередь", 1220);
        playlistOrderBtn = CreateButton(root, "order-btn", ApplicationData.ENGLISH ? "Orders" : "Заказы", 1450);
        secscreenBtn = CreateButton(root, "secscreen-btn", ApplicationData.ENGLISH ? "Second screen" : "Второй экран", 1680);
    }

    private void Start()
    {
        // The lambdas read the ApplicationData fields when clicked, not when attached. The
        // second-screen handler is null-checked, so that button does nothing until a SecondScreen
        // is registered.
        playlistPlaylistBtn.clicked += () => ApplicationData.collectionController.ShowPlaylist();
        playlistOrderBtn.clicked += () => ApplicationData.collectionController.InitializeListViewOrder(false);
        secscreenBtn.clicked += () => ApplicationData.secondScreen?.ToggleSecondDisplay(secscreenBtn);
    }

    /// <summary>
    /// All buttons share top 4 and a size of 220×32. The left values 1220, 1450 and 1680 leave a 10
    /// px gap between buttons (1220 + 220 = 1440).
    /// </summary>
    private static Button CreateButton(VisualElement root, string name, string text, float left)
    {
        var button = new Button { name = name, text = text };
        button.style.position = Position.Absolute;
        button.style.left = left;
        button.style.top = 4;
        button.style.width = 220;
        button.style.height = 32;
        root.Add(button);
        return button;
    }
}

public static class VisualElementBlinkExtensions
{
    /// <summary>
    /// Elements with a running blink coroutine. This set keeps a second StartBlink call from
    /// starting a second coroutine on the same element.
    /// </summary>
    private static readonly HashSet<VisualElement> Blinking = new HashSet<VisualElement>();

    /// <summary>
    /// Мигает прозрачностью элемента от max к min и обратно за period секунд, пока у него есть класс "blink".
    /// </summary>
    public static void StartBlink(this VisualElement element, MonoBehaviour host, float period, float minOpacity, float maxOpacity)
    {
        // HashSet.Add returns false for an element that is already blinking, so repeat calls do
        // nothing.
        if (element == null || !Blinking.Add(element)) return;
        host.StartCoroutine(Blink(element, period, minOpacity, maxOpacity));
    }

    private static IEnumerator Blink(VisualElement element, float period, float minOpacity, float maxOpacity)
    {
        float time = 0f;
        try
        {
            while (element.ClassListContains("blink"))
            {
                time += Time.deltaTime;
                // phase runs from 0 up to 1 within each period, and wave is a triangle 0→1→0. With
                // period 2: at time 0.5, phase is 0.25 and wave is 0.5 (halfway); at time 1, wave
                // is 1, giving minOpacity.
                float phase = time % period / period;
                float wave = phase < 0.5f ? phase * 2f : 2f - phase * 2f;
                element.style.opacity = Mathf.Lerp(maxOpacity, minOpacity, wave);
                yield return null;
            }
        }
        finally
        {
            // Once the class is removed, the element returns to full opacity and leaves the set,
            // so StartBlink can start it again.
            element.style.opacity = maxOpacity;
            Blinking.Remove(element);
        }
    }
}
