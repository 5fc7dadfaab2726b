using System;
using System.IO;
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
        SQL.PlaylistsInfo.connectionString = "URI=file:" + DataDir + "/playlists.db";
        SQL.isBusy = false;
        SQL.PlaylistsInfo.isBusy = false;
        SQL.PlaylistsInfo.CreateTable().AsTask().Wait();
        ApplicationData.ENGLISH = true;
        ApplicationData.globalKaraokeLists.Clear();
    }

    public virtual void Dispose()
    {
        // Database work still running on the thread pool would otherwise fail on the deleted folder
        // and report its error into the next test
        Host.RunUntil(() => !SQL.isBusy && !SQL.PlaylistsInfo.isBusy, 1000);
        Host.Reset();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }

    protected static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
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

    /// <summary>A short silent MPEG-1 Layer III file, with a lyrics tag when given.</summary>
    protected string NewMp3(string relativePath, string lyrics = null)
    {
        string path = Path.Combine(DataDir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var frame = new byte[417];
        frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x00;
        using (var stream = File.Create(path))
            for (int i = 0; i < 20; i++) stream.Write(frame, 0, frame.Length);
        if (lyrics != null)
        {
            var file = TagLib.File.Create(path);
            file.Tag.Lyrics = lyrics;
            file.Save();
        }
        return path;
    }

    /// <summary>The paths stored in a table of the track database, read directly.</summary>
    protected string[] StoredPaths(string table)
    {
        using var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DataDir + "/Database.db");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT path FROM [{table}] ORDER BY name";
        var paths = new System.Collections.Generic.List<string>();
        try
        {
            using var reader = command.ExecuteReader();
            while (reader.Read()) paths.Add(reader.GetString(0));
        }
        catch (Microsoft.Data.Sqlite.SqliteException) { }
        return paths.ToArray();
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

    /// <summary>A user's click at a screen point: the front-most raycast target there takes it, then a frame runs.</summary>
    protected static void ClickAt(Vector2 point)
    {
        var hits = new System.Collections.Generic.List<UnityEngine.EventSystems.RaycastResult>();
        UnityEngine.EventSystems.EventSystem.current.RaycastAll(new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) { position = point }, hits);
        Assert.NotEmpty(hits);
        Host.UiClick(hits[0].gameObject, point);
        Host.Frame();
    }
}
