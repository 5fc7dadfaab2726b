using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds a Text reference and performs no behaviour of its own.
/// </summary>
public class StringInfo : MonoBehaviour
{
    [SerializeField] private Text text;

    private void Start()
    {

    }
}
