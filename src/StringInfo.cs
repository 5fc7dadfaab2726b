using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hands its Text on as the status line, ApplicationData.StringInfo, when the scene starts.
/// </summary>
public class StringInfo : MonoBehaviour
{
    [SerializeField] private Text text;

    private void Start()
    {
        ApplicationData.StringInfo = text;
    }
}
