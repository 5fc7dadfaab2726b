using UnityEngine;

public class AddExtCollectionFromPrefab : MonoBehaviour
{
    public void SetupForFTP()
    {
    }

    public void SetupForHTTP()
    {
    }
}
