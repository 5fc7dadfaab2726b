using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TabsController : MonoBehaviour
{
    [SerializeField] private Canvas canvasOfTabs;
    [SerializeField] private GameObject canvasOfButtons;
    [SerializeField] private GameObject settingsCanvas;

    private Color activeColor = new Color(0.84f, 0.84f, 0.84f); // Светло-серый для активной вкладки
    private Color disableColor = new Color(0.79f, 0.79f, 0.79f); // Серый для неактивной вкладки

    private Button[] buttons; // Массив кнопок
    private Canvas[] tabs;

    // Start is called before the first frame update
    void Start()
    {
        // Сначала инициализируем массивы
        buttons = canvasOfButtons.GetComponentsInChildren<Button>(true);
        var calculatedTabs = canvasOfTabs.GetComponentsInChildren<Canvas>(true);
        // Only direct children count as tabs, so canvases nested inside a tab are not paired with
        // buttons.
        tabs = calculatedTabs.Where(canvas => canvas.transform.parent == canvasOfTabs.transform).ToArray();

        // Проверяем, что количество кнопок и вкладок совпадает
        if (buttons.Length != tabs.Length)
        {
            Debug.LogError("В настройках число кнопок не соответтвует числу вкладок");
            return;
        }

        // Настраиваем обработчики для каждой кнопки
        for (int i = 0; i < buttons.Length; i++)
        {
            // Each lambda captures its own copy of the index; capturing i directly would make
            // every button use the final loop value.
            int currentIndex = i; // Создаем переменную для корректного замыкания
            buttons[i].onClick.AddListener(() => SetActiveTab(currentIndex));
        }

        // Устанавливаем начальную активную вкладку
        SetActiveTab(0);
    }

    private void SetActiveTab(int index)
    {
        for (int i = 0; i < buttons.Length; i++)
        {
            bool isActive = (i == index);
            
            // Every tab stays active and hidden tabs use alpha and raycast blocking instead, so
            // their scripts keep running while hidden.
            tabs[i].gameObject.SetActive(true); // Активируем все вкладки
            
            var canvasGroup = tabs[i].GetComponent<CanvasGroup>();
            if (canvasGroup == null)
                canvasGroup = tabs[i].gameObject.AddComponent<CanvasGroup>();
                
            canvasGroup.alpha = isActive ? 1f : 0f;
            canvasGroup.interactable = isActive;
            canvasGroup.blocksRaycasts = isActive;
            
            // Обновляем цвет кнопки
            buttons[i].image.color = isActive ? activeColor : disableColor;
        }
    }
}
