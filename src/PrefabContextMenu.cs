using TMPro;
using UnityEngine;

/// <summary>
/// Контекстное меню трека: заголовок и подписи кнопок, которые меняются по ситуации.
/// </summary>
public class PrefabContextMenu : MonoBehaviour
{
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text playButtonText;
    [SerializeField] private TMP_Text favouriteButtonText;

    public void SetTitle(string title)
    {
        if (titleText != null) titleText.text = title;
    }

    // В очереди кнопка 1 запускает трек; меню заказа переименовывает её само
    public void SetQueueOptions(bool queue)
    {
        if (playButtonText != null && queue)
            playButtonText.text = ApplicationData.ENGLISH ? "Play" : "Воспроизвести";
    }

    // Меню целиком на экране: позиция сдвигается внутрь там, где меню вышло бы за край
    public static Vector2 KeepOnScreen(RectTransform menuRect, Vector2 position)
    {
        Vector2 size = Vector2.Scale(menuRect.rect.size, menuRect.lossyScale);
        position.x = Mathf.Clamp(position.x, size.x * menuRect.pivot.x, Screen.width - size.x * (1f - menuRect.pivot.x));
        position.y = Mathf.Clamp(position.y, size.y * menuRect.pivot.y, Screen.height - size.y * (1f - menuRect.pivot.y));
        return position;
    }

    // Клик мимо меню закрывает его; точка открывшего клика всегда внутри меню
    private void Update()
    {
        if (!Input.GetMouseButtonUp(0) && !Input.GetMouseButtonUp(1)) return;
        var rect = (RectTransform)transform;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, Input.mousePosition, null, out Vector2 local) || !rect.rect.Contains(local))
            Destroy(gameObject);
    }

    public void FavChange(bool haveFavourite)
    {
        if (favouriteButtonText == null) return;
        if (haveFavourite)
            favouriteButtonText.text = ApplicationData.ENGLISH ? "Remove from favourites" : "Удалить из избранного";
        else
            favouriteButtonText.text = ApplicationData.ENGLISH ? "Add to favourites" : "Добавить в избранное";
    }
}
