using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Окно сообщения с заголовком, текстом и кнопками OK/Отмена. Обе кнопки закрывают окно; вызывающий код
/// добавляет к ним свои действия. Уведомление с временем закрытия закрывается само.
/// </summary>
public class Dialog : MonoBehaviour
{
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text messageText;
    public Button okButton;
    public Button cancelButton;

    private void Awake()
    {
        okButton.onClick.AddListener(Close);
        cancelButton.onClick.AddListener(Close);
    }

    /// <param name="closeAfterSeconds">0 — окно ждёт кнопку; больше 0 — закрывается само через столько секунд.</param>
    public void Setup(string title, string message, int closeAfterSeconds = 0)
    {
        titleText.text = title;
        messageText.text = message;
        Debug.Log($"[{title}] {message}");
        if (closeAfterSeconds > 0)
            StartCoroutine(CloseAfter(closeAfterSeconds));
    }

    private IEnumerator CloseAfter(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        Close();
    }

    private void Close()
    {
        Destroy(gameObject);
    }
}
