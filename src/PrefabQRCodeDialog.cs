using UnityEngine;

public class PrefabQRCodeDialog : MonoBehaviour
{
    public void Initialize(string url)
    {
    }
}
