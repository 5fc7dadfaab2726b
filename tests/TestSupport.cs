using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test gets its own data folder and databases, and a fresh player.</summary>
public abstract class TestBase : IDisposable
{
    protected readonly string DataDir;

    protected TestBase()
    {
        DataDir = Path.Combine(Path.GetTempPath(), "karaoke-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable(Application.PersistentDataPathVariable, DataDir);
        Host.Reset();
        SQL.connectionString = "URI=file:" + DataDir + "/Database.db";
        SpinWait.SpinUntil(() => !SQL.PlaylistsInfo.isBusy, 5000);
        SQL.PlaylistsInfo.connectionString = "URI=file:" + DataDir + "/playlists.db";
        SQL.isBusy = false;
        SQL.PlaylistsInfo.isBusy = false;
        SQL.PlaylistsInfo.CreateTable().AsTask().Wait();
        ApplicationData.ENGLISH = true;
        ApplicationData.globalKaraokeLists.Clear();
    }

    public virtual void Dispose()
    {
        Host.Reset();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }

    protected string NewFolder(string name)
    {
        string path = Path.Combine(DataDir, name);
        Directory.CreateDirectory(path);
        return path;
    }

    protected string NewFile(string relativePath, string content = "x")
    {
        string path = Path.Combine(DataDir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Runs frames until the task ends and returns its result.</summary>
    protected static T Await<T>(UniTask<T> task)
    {
        var t = task.AsTask();
        Assert.True(Host.RunUntil(() => t.IsCompleted), "the task did not end");
        return t.GetAwaiter().GetResult();
    }

    protected static void Await(UniTask task)
    {
        var t = task.AsTask();
        Assert.True(Host.RunUntil(() => t.IsCompleted), "the task did not end");
        t.GetAwaiter().GetResult();
    }

    protected static void Until(Func<bool> condition, string what) => Assert.True(Host.RunUntil(condition), what);
}
