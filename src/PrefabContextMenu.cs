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

    public void FavChange(bool haveFavourite)
    {
        if (favouriteButtonText == null) return;
        if (haveFavourite)
            favouriteButtonText.text = ApplicationData.ENGLISH ? "Remove from favourites" : "Удалить из избранного";
        else
            favouriteButtonText.text = ApplicationData.ENGLISH ? "Add to favourites" : "Добавить в избранное";
    }
}
