/*
 * Tests web and SFTP collections. Each web test runs against a local CollectionServer with the
 * login user and password secret, while the SFTP tests run only when SFTP_HOST is set. Collections
 * are added either through the add form, by typing values into its inputs in order and clicking
 * Confirm, or directly as info rows and tables through SQL. Outcomes are checked in the status
 * text, in globalKaraokeLists, in the tables read with StoredPaths and in files under
 * DataDir/Downloads. DownloadWebPlaylist is switched on for each test and again on Dispose, since
 * a test may turn it off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Renci.SshNet;
using StandIn;
using TMPro;
using UnityEngine.UIElements;
using Xunit;
using PS = SQL.PlaylistStatic;

public class WebCollectionTests : TestBase
{
    private readonly string serverFolder;
    private readonly CollectionServer server;
    /// <summary>
    /// Tests that answer the folder picker replace standard input, and Dispose restores it from
    /// here.
    /// </summary>
    private readonly TextReader originalInput = Console.In;

    public WebCollectionTests()
    {
        serverFolder = NewFolder("server");
        server = CollectionServer.Start(FreePort(), serverFolder, "user", "secret");
        // When on, adding a web collection also downloads its tracks.
        ApplicationData.DownloadWebPlaylist = true;
    }

    public override void Dispose()
    {
        server.Dispose();
        // The setting is static, so turning it on again keeps one test's off state from reaching
        // the next.
        ApplicationData.DownloadWebPlaylist = true;
        Console.SetIn(originalInput);
        base.Dispose();
    }

    private static string Status => Scene.StatusText.text;
    /// <summary>
    /// The loaded collection with this name, or null when there is none.
    /// </summary>
    private static SQL.Playlist Collection(string name) => ApplicationData.globalKaraokeLists.FirstOrDefault(p => p.playlistInfo.Name == name);
    private static AddExtCollectionFromPrefab Form => Scene.DialogLayer.GetComponentInChildren<AddExtCollectionFromPrefab>();
    /// <summary>
    /// The local path where a downloaded web track is expected to land.
    /// </summary>
    private string Downloaded(string name) => Path.Combine(DataDir, "Downloads", name);
    private void ServerFile(string name, string content) => File.WriteAllText(Path.Combine(serverFolder, name), content);

    private static void LoadScene()
    {
        Scene.Load();
        // The status can be null before loading, so the check uses ?. and compares with true.
        Until(() => Status?.StartsWith("Collection loaded") == true, "the collection loads");
    }

    /// <summary>
    /// Values are given as name, URL, login and password, in the order of the form's inputs.
    /// </summary>
    private static void AddWebCollection(params string[] nameUrlLoginPassword)
    {
        Scene.Collection.AddExtHttp();
        Fill(nameUrlLoginPassword);
    }

    private static void Fill(string[] values)
    {
        var inputs = Form.GetComponentsInChildren<TMP_InputField>();
        // Each value goes into the input at the same position, and any inputs beyond the values
        // stay empty.
        for (int i = 0; i < values.Length; i++) Host.TypeText(inputs[i], values[i]);
        var confirm = Form.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == "Confirm").gameObject;
        Host.UiClick(confirm, confirm.transform.position);
    }

    private void AddStoredWebCollection(params (string name, string path, string created)[] tracks)
    {
        // A collection info row of type 1 carrying the server URL and login, and then its track
        // table, written without going through the form.
        Await(SQL.PlaylistsInfo.AddPlaylistInfo("Web", 1, null, server.Url, "user", "secret"));
        Await(PS.CreateTable("Web", tracks.ToList()));
    }

    [Fact]
    public void AddWebCollection_RightLogin_RegistersTableAndRow_ListsTracks_AndDownloadsThem()
    {
        ServerFile("a.kfn", "song a");
        ServerFile("b.mp3", "song b");
        LoadScene();

        AddWebCollection("Web", server.Url, "user", "secret");
        // The status counts downloaded tracks against all tracks of the collection.
        Until(() => Status == "[Web] Download completed: 2/2", "the collection is added and downloaded");

        var info = Await(SQL.PlaylistsInfo.GetPlaylistInfo("Web"));
        // Type, URL and login are stored, and the password is not compared here.
        Assert.Equal((1, server.Url, "user"), (info.Type, info.Url, info.Login));
        Assert.Equal(new[] { "a.kfn", "b.mp3" }, Collection("Web").list.Select(t => t.name));
        Assert.Equal(new[] { Downloaded("a.kfn"), Downloaded("b.mp3") }, Collection("Web").list.Select(t => t.path));
        // The stored paths point to the downloaded copies, not to server URLs.
        Assert.Equal(new[] { Downloaded("a.kfn"), Downloaded("b.mp3") }, StoredPaths("Web"));
        Assert.Equal("song a", File.ReadAllText(Downloaded("a.kfn")));
        Assert.NotNull(Scene.Document.rootVisualElement.Q<UnityEngine.UIElements.Button>("tab-Web"));
        Assert.Null(Form);

        // A file added on the server arrives with "Update collections" and shows its collection online
        ServerFile("c.kfn", "song c");
        Scene.Collection.RefreshAllExternalPlaylists();
        Until(() => Status == "[Web] Download completed: 1/1", "the new file is downloaded");
        // Clicks the tab that adding the collection created, so the list shows that collection.
        Host.Click(Scene.Document.rootVisualElement.Q<UnityEngine.UIElements.Button>("tab-Web").worldBound.center);
        var list = Scene.Document.rootVisualElement.Q<ListView>("collection-list");
        // Waits both for the data source and for the rendered rows, since the online labels are
        // read from the rows.
        Until(() => list.itemsSource.Count == 3 && list.Children().Count() == 3, "the web tab shows the three tracks");
        Assert.Equal(new[] { "Web", "Web", "Web" }, list.Children().Select(r => r.Q<Label>("online-label").text));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AddWebCollection_WrongPasswordOrUnreachable_LeavesMessage_RegistersNothing(bool unreachable)
    {
        ServerFile("a.kfn", "song a");
        LoadScene();
        // A port that closes every connection at once: no HTTP answer, so the request fails without waiting
        var closing = new TcpListener(IPAddress.Loopback, 0);
        closing.Start();
        // Runs detached and closes each accepted socket. Stopping the listener at the end makes
        // the pending accept fail, which ends the loop.
        System.Threading.Tasks.Task.Run(async () => { while (true) (await closing.AcceptSocketAsync()).Close(); });

        // The unreachable case points at the closing port. Otherwise the real server gets a wrong
        // password.
        AddWebCollection("Web", unreachable ? $"http://127.0.0.1:{((IPEndPoint)closing.LocalEndpoint).Port}/collection" : server.Url, "user", unreachable ? "secret" : "wrong");
        Until(() => Status.StartsWith("Ошибка авторизации"), "the failure is reported");
        // Extra frames give any late work a chance to register something before the checks that
        // nothing was registered.
        Host.RunFrames(10);

        // A refused login reports the HTTP 401 status line. For the closed connection, only the
        // prefix is fixed.
        Assert.StartsWith(unreachable ? "Ошибка авторизации: " : "Ошибка авторизации: HTTP/1.1 401 Unauthorized", Status);
        Assert.Empty(ApplicationData.globalKaraokeLists);
        Assert.Empty(Await(SQL.PlaylistsInfo.GetAllPlaylistsInfo()));
        Assert.Empty(StoredPaths("Web"));
        // The form stays open so the entries can be corrected.
        Assert.NotNull(Form);
        closing.Stop();
    }

    [Fact]
    public void RefreshAll_WebTakesServerList_LocalRescans_EmptyAnswerKeepsList_SecondCallOnlySaysSo()
    {
        // Downloads are off, so a refresh only updates the lists.
        ApplicationData.DownloadWebPlaylist = false;
        ServerFile("a.kfn", "new a");
        ServerFile("b.kfn", "b");
        // a.kfn is stored as an old local copy dated 2000, and gone.kfn points to a URL that is
        // not on the server.
        AddStoredWebCollection(("a.kfn", NewFile("dl/a.kfn", "old a"), "2000-01-01 00:00:00"), ("gone.kfn", server.FileUrl("gone.kfn"), "2000-01-01 00:00:00"));
        string folder = NewFolder("local");
        string x = NewFile("local/x.kfn");
        Await(SQL.PlaylistsInfo.AddPlaylistInfo("Local", 2, null, folder, null, null));
        // A collection over the local folder whose table lists a path outside it, which the rescan
        // should replace with x.
        Await(PS.CreateTable("Local", new List<(string, string, string)> { ("old.kfn", "/nowhere/old.kfn", null) }));
        LoadScene();

        var refresh = Scene.Collection.RefreshAllExternalPlaylistsAsync();
        // A second call while the first is still running only reports that an update is in
        // progress.
        Scene.Collection.RefreshAllExternalPlaylistsAsync();
        Assert.Equal("Update is already in progress", Status);
        Await(refresh);

        Assert.Equal("Update completed. Successful: 2, Errors: 0, Total: 2", Status);
        // a.kfn is newer on the server, so its old copy is dropped for the URL; b.kfn is added, gone.kfn removed
        string[] urls = { server.FileUrl("a.kfn"), server.FileUrl("b.kfn") };
        Assert.Equal(urls, Collection("Web").list.Select(t => t.path));
        Assert.Equal(urls, StoredPaths("Web"));
        Assert.Equal(new[] { x }, Collection("Local").list.Select(t => t.path));
        Assert.Equal(new[] { x }, StoredPaths("Local"));

        // With the server folder empty, the web collection counts as an error and its list and
        // table stay unchanged.
        foreach (string file in Directory.GetFiles(serverFolder)) File.Delete(file);
        Await(Scene.Collection.RefreshAllExternalPlaylistsAsync());
        Assert.Equal("Update completed. Successful: 1, Errors: 1, Total: 2", Status);
        Assert.Equal(urls, Collection("Web").list.Select(t => t.path));
        Assert.Equal(urls, StoredPaths("Web"));
    }

    [Fact]
    public void DownloadMissingWebTracks_FilesArrive_ProgressReadsActiveRequest_ErrorReported_TurningOffStops()
    {
        // 16 MiB of seeded random data makes the download span several frames, so progress can be
        // seen strictly between 0 and 1.
        var big = new byte[16 << 20];
        new Random(1).NextBytes(big);
        File.WriteAllBytes(Path.Combine(serverFolder, "a.kfn"), big);
        ServerFile("c.kfn", "c");
        ServerFile("d.kfn", "d");
        // b.kfn does not exist on the server, which causes the expected download error.
        AddStoredWebCollection(("a.kfn", server.FileUrl("a.kfn"), null), ("b.kfn", server.FileUrl("b.kfn"), null),
            ("c.kfn", server.FileUrl("c.kfn"), null), ("d.kfn", server.FileUrl("d.kfn"), null));
        LoadScene();
        var web = Collection("Web");

        var seen = new HashSet<string>();
        bool midway = false;
        Scene.Collection.StartDownloadMissingWebTracks(web);
        // Samples the progress and the status on every frame until c.kfn has replaced its URL.
        Until(() =>
        {
            float progress = Scene.Collection.GetCurrentDownloadProgress();
            midway |= progress > 0 && progress < 1;
            seen.Add(Status);
            return web.list[2].path == Downloaded("c.kfn");
        }, "c.kfn arrives");
        // Turning the setting off after c.kfn stops the queue before d.kfn. "3/4" counts a, b
        // (failed) and c.
        ApplicationData.DownloadWebPlaylist = false;
        Until(() => Status == "Download stopped (3/4)", "the queue stops");

        Assert.True(midway);
        Assert.Contains("Download error: b.kfn\nFile not found: b.kfn", seen);
        string[] paths = { Downloaded("a.kfn"), server.FileUrl("b.kfn"), Downloaded("c.kfn"), server.FileUrl("d.kfn") };
        Assert.Equal(paths, web.list.Select(t => t.path));
        Assert.Equal(paths, StoredPaths("Web"));
        Assert.Equal(big, File.ReadAllBytes(Downloaded("a.kfn")));
        // Once stopped, no request is active, so progress reads 0.
        Assert.Equal(0f, Scene.Collection.GetCurrentDownloadProgress());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ExportToCsv_EachPathOnceWithNameAndExtension_Quoted_CancelExportsNothing(bool pick)
    {
        // The semicolon and the quotes in the file name require CSV quoting with doubled quotes.
        string song = NewFile("m/Song; \"live\".mp3");
        Await(PS.CreateTable("Tracks", new List<(string, string, string)> { ("Song", song, null), ("other", "/m/other.kfn", null) }));
        // "Song" is listed under the same path in two tables and must be exported once.
        AddStoredWebCollection(("Song", song, null), ("Remote.cdg", server.FileUrl("Remote.cdg"), null));
        LoadScene();
        string target = NewFolder("export");

        // The picker reads one line: the target folder, or an empty line to cancel.
        Console.SetIn(new StringReader(pick ? target + "\n" : "\n"));
        Scene.Collection.ExportAllMusicBaseToCsv();
        Until(() => Status.StartsWith("Экспорт списка треков: ") || Status == "Export canceled", "the export ends");

        if (!pick)
        {
            Assert.Equal("Export canceled", Status);
            Assert.Empty(Directory.GetFiles(target));
            return;
        }
        // Rows are a header followed by name without extension, path, and the extension in upper
        // case without its dot, separated by semicolons.
        Assert.Equal(new[]
        {
            "Имя файла;Адрес пути;Расширение",
            "\"Song; \"\"live\"\"\";\"" + song.Replace("\"", "\"\"") + "\";MP3",
            "other;/m/other.kfn;KFN",
            "Remote;" + server.FileUrl("Remote.cdg") + ";CDG"
        }, File.ReadAllLines(Directory.GetFiles(target).Single()));
    }

    private static SftpClient ConnectSftp()
    {
        string host = Environment.GetEnvironmentVariable("SFTP_HOST");
        // Without SFTP_HOST the callers return at once, so those tests pass without connecting.
        if (string.IsNullOrEmpty(host)) return null;
        // The port defaults to 22 when SFTP_PORT is not set.
        var client = new SftpClient(host, int.Parse(Environment.GetEnvironmentVariable("SFTP_PORT") ?? "22"),
            Environment.GetEnvironmentVariable("SFTP_USER"), Environment.GetEnvironmentVariable("SFTP_PASSWORD"));
        client.Connect();
        return client;
    }

    /// <summary>A fresh folder in the SFTP account's home with these files, removed again afterwards.</summary>
    private static string RemoteFolder(SftpClient client, params (string name, byte[] data)[] files)
    {
        // A unique name keeps test runs from sharing a folder.
        string folder = client.WorkingDirectory + "/karaoke-" + Guid.NewGuid().ToString("N");
        client.CreateDirectory(folder);
        foreach (var (name, data) in files) client.UploadFile(new MemoryStream(data), folder + "/" + name);
        return folder;
    }

    private static void RemoveRemote(SftpClient client, string folder)
    {
        // Only regular files are deleted before the folder, which matches the flat folders
        // RemoteFolder creates.
        foreach (var file in client.ListDirectory(folder).Where(f => f.IsRegularFile)) client.DeleteFile(file.FullName);
        client.DeleteDirectory(folder);
    }

    [Fact]
    public void AddFtpCollection_FetchesSupportedFilesWithProgress_AndRegistersLocalCollection()
    {
        using var client = ConnectSftp();
        if (client == null) return;
        var song = new byte[300_000];
        new Random(2).NextBytes(song);
        // notes.txt is not a supported type, so only the kfn and lrc files should be fetched.
        string remote = RemoteFolder(client, ("song.kfn", song), ("song.lrc", Encoding.UTF8.GetBytes("[00:01.00]la")), ("notes.txt", new byte[] { 1 }));
        try
        {
            LoadScene();
            Scene.Collection.AddExtFtp();
            var seen = new HashSet<string>();
            Fill(new[] { "Ftp", $"sftp://{client.ConnectionInfo.Host}:{client.ConnectionInfo.Port}{remote}",
                client.ConnectionInfo.Username, Environment.GetEnvironmentVariable("SFTP_PASSWORD") });
            // Every status is recorded so the per-file progress message can be checked afterwards.
            Until(() => { seen.Add(Status); return Status == "[Ftp] SFTP collection added: 2"; }, "the collection is added");

            // Fetched files land in DataDir/SFTP/<name>, and the collection is registered as type
            // 2 over that folder.
            string local = Path.Combine(DataDir, "SFTP", "Ftp");
            Assert.Contains(seen, s => s.EndsWith(" song.kfn: 100%"));
            Assert.Equal((2, local), (Collection("Ftp").playlistInfo.Type, Collection("Ftp").playlistInfo.Url));
            Assert.Equal(new[] { "song.kfn", "song.lrc" }, Directory.GetFiles(local).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(song, File.ReadAllBytes(Path.Combine(local, "song.kfn")));
            Assert.Equal(new[] { Path.Combine(local, "song.kfn"), Path.Combine(local, "song.lrc") }, StoredPaths("Ftp"));
            Assert.Equal(2, Await(SQL.PlaylistsInfo.GetPlaylistInfo("Ftp")).Type);
        }
        finally { RemoveRemote(client, remote); }
    }

    [Fact]
    public void SftpDownloadFileAsync_CopiesTheBytes_ReportingProgressUpTo1()
    {
        using var client = ConnectSftp();
        if (client == null) return;
        var data = new byte[250_000];
        new Random(3).NextBytes(data);
        string remote = RemoteFolder(client, ("big.mp4", data));
        try
        {
            var output = new MemoryStream();
            var progress = new List<float>();
            // The progress callback appends each reported value. The task is waited on directly,
            // without running frames.
            SftpClientExtensions.DownloadFileAsync(client, remote + "/big.mp4", output, progress.Add).Wait();

            Assert.Equal(data, output.ToArray());
            Assert.True(progress.Count > 1);
            // Reported progress never decreases and ends at exactly 1.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(1f, progress.Last());
        }
        finally { RemoveRemote(client, remote); }
    }
}
