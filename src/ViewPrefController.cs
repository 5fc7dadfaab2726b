using UnityEngine;

public class ViewPrefController : MonoBehaviour
{
    public void ApplyGlowToAllTexts()
    {
    }

    public void DisableGlowOnAllTexts()
    {
    }
}
