// Second screen of the main scene: the karaoke canvas for the second monitor (a RawImage showing the karaoke RenderTexture), the monitor dropdown and the mirror button in the settings and the SecondScreen component.
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

public static partial class Scene
{
    public static SecondScreen SecondScreen;
    public static Canvas SecondScreenCanvas;
    public static RawImage KaraokePicture;
    public static TMP_Dropdown ScreenDropdown;
    public static UnityEngine.UI.Button MirrorButton;

    static partial void BuildSecondScreen()
    {
        // Караоке на втором мониторе: картинка из RenderTexture во весь экран
        var canvas = Root("SecondScreenCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        SecondScreenCanvas = canvas.GetComponent<Canvas>();
        SecondScreenCanvas.targetDisplay = 1;
        var picture = Child(canvas, "KaraokePicture", typeof(RawImage));
        Stretch(picture);
        KaraokePicture = picture.GetComponent<RawImage>();
        KaraokePicture.texture = new RenderTexture(1920, 1080, 24);

        // Выбор монитора в настройках
        var dropdown = Child(Settings, "ScreenDropdown", typeof(Image), typeof(TMP_Dropdown));
        Place(dropdown, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, -300), new Vector2(300, 44));
        ScreenDropdown = dropdown.GetComponent<TMP_Dropdown>();
        ScreenDropdown.captionText = Tmp(dropdown, "Label", "", Vector2.zero, new Vector2(280, 40));

        SecondScreen = Root("SecondScreen", typeof(SecondScreen)).GetComponent<SecondScreen>();
        Set(SecondScreen, "canvasSecScreen", SecondScreenCanvas);
        Set(SecondScreen, "ddChooseScreen", ScreenDropdown);
        Set(SecondScreen, "mirrorSourceRawImage", KaraokePicture);
        Set(SecondScreen, "mirrorFullscreenOnPrimary", true);

        // Зеркало на главном мониторе: кнопка рядом с выбором монитора
        MirrorButton = UiButton(Settings, "MirrorButton", "Зеркало", new Vector2(280, -300));
        Localize(MirrorButton.gameObject, "Mirror");
        MirrorButton.onClick.AddListener(SecondScreen.ToggleMirrorMode);
    }
}
