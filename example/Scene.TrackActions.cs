// The collection row's context menu, the QR popup and the drop receiver of the main scene.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Scene
{
    public static GameObject TrackMenuPrefab;
    public static GameObject QrPopupPrefab;

    static partial void BuildTrackActions()
    {
        TrackMenuPrefab = NewMenuPrefab("TrackContextMenu", new Vector2(300, 620));
        var menu = TrackMenuPrefab.GetComponent<PrefabContextMenu>();
        string[] labels = { "Show in folder", "Order", "Add to favourites", "Delete", "Track info", "Copy with cover", "QR code", "Start", "Create LRC", "Edit LRC" };
        for (int i = 0; i < labels.Length; i++)
        {
            var button = UiButton(TrackMenuPrefab, "Button" + i, labels[i], new Vector2(0, 250 - i * 55));
            if (i == 2) Set(menu, "favouriteButtonText", button.GetComponentInChildren<TextMeshProUGUI>(true));
        }

        QrPopupPrefab = StandIn.Host.NewPrefab("QRCodePopup");
        QrPopupPrefab.AddComponent<RectTransform>().sizeDelta = new Vector2(420, 480);
        QrPopupPrefab.AddComponent<Image>();
        var qr = QrPopupPrefab.AddComponent<PrefabQRCodeDialog>();
        var picture = Child(QrPopupPrefab, "QR", typeof(RawImage));
        Place(picture, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 30), new Vector2(380, 380));
        Set(qr, "qrImage", picture.GetComponent<RawImage>());
        Set(qr, "closeButton", UiButton(QrPopupPrefab, "Close", "Close", new Vector2(0, -200)));

        Set(Collection, "contextMenuPrefab", TrackMenuPrefab);
        Set(Collection, "qrCodePopupPrefab", QrPopupPrefab);

        var receiver = Root("DragDropReceiver", typeof(DragDropReceiver));
        Set(receiver.GetComponent<DragDropReceiver>(), "collectionController", Collection);
    }
}
