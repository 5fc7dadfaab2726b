public class TrackInfo
{
    public bool awakeComplete;

    public TrackInfo(string created, string teamName, string name, string path)
    {
    }

    public void StartDialog()
    {
    }
}
