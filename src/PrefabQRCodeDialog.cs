/*
 * Encodes a URL as a QR matrix with error correction level Q, paints each module as an 8×8 block
 * of black or white pixels in a new Texture2D, and shows it in the RawImage. The close button
 * destroys the dialog.
 */
using QRCoder;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Окно с QR-кодом ссылки на web-трек.
/// </summary>
public class PrefabQRCodeDialog : MonoBehaviour
{
    private const int PixelsPerModule = 8;

    [SerializeField] private RawImage qrImage;
    [SerializeField] private Button closeButton;

    private void Awake()
    {
        closeButton.onClick.AddListener(() => Destroy(gameObject));
    }

    public void Initialize(string url)
    {
        using var generator = new QRCodeGenerator();
        var modules = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q).ModuleMatrix;
        // Example: a 29-module matrix gives a 232×232 texture.
        int size = modules.Count * PixelsPerModule;
        var texture = new Texture2D(size, size) { name = "QR " + url };
        // Строка 0 матрицы — верх картинки, а у текстуры y растёт вверх
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                texture.SetPixel(x, size - 1 - y, modules[y / PixelsPerModule][x / PixelsPerModule] ? Color.black : Color.white);
        texture.Apply();
        qrImage.texture = texture;
    }
}
