using Cysharp.Threading.Tasks;

public class NeuroCreator
{
    public string errorMessage;

    public async UniTask SendFile(string path)
    {
    }

    public string GetUserErrorMessage()
    {
        return errorMessage;
    }
}
