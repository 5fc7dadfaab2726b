using UnityEngine;

public class PlayLogManager
{
    public static PlayLogManager Instance { get; } = new PlayLogManager();

    public void SendAllStatisticToServer()
    {
    }
}
