/*
 * Exercises playlist storage: PlaylistStatic keeps a table of (name, path, created) rows per
 * playlist, PlaylistsInfo one info row per playlist, and Playlist builds both from a list or a
 * folder scan. Reads are expected in name order. While the static SQL.isBusy flag is set, the
 * calls tested return without work, which the tests use to check skipping and waiting. Web
 * synchronisation tests check which local changes survive a new server list and which lists are
 * refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using PS = SQL.PlaylistStatic;

public class PlaylistTableTests : TestBase
{
    private static List<(string name, string path, string created)> Tracks(params (string, string, string)[] tracks) => tracks.ToList();

    [Fact]
    public async Task CreateAndAddTracks_EachOverload_ReadBackOrderedByName()
    {
        // Overloads name rows differently: bare-path lists take the file name with extension
        // ("d.cdg"), the single-path overload drops it ("f"); created stays null when not given.
        await PS.CreateTable("T", Tracks(("b", "/m/b.kfn", "2024-01-01 10:00:00"), ("a", "/m/a.kfn", null)));
        await PS.AddTracks("T", new List<(string name, string path)> { ("c", "/m/c.kfn") });
        await PS.AddTracks("T", new List<string> { "/m/d.cdg" });
        await PS.AddTracks("T", "e", "/m/e.mp4");
        await PS.AddTracks("T", "/m/f.lrc");
        await PS.CreateTable("P", new List<string> { "/m/song.mp3" });

        var tracks = await PS.GetTracksAsync("T");
        Assert.Equal(new[] { "a", "b", "c", "d.cdg", "e", "f" }, tracks.Select(t => t.name));
        Assert.Equal("2024-01-01 10:00:00", tracks[1].created);
        Assert.Null(tracks[0].created);
        Assert.Equal(("song.mp3", "/m/song.mp3"), (await PS.GetTracksAsync("P")).Select(t => (t.name, t.path)).Single());
    }

    [Fact]
    public async Task UpdateTable_InsertsNewNames_UpdatesOnlyWhenAsked()
    {
        await PS.CreateTable("T", Tracks(("a", "/old/a.kfn", "2020-01-01 00:00:00")));
        // Without updateExisting only new names are inserted; with it path and created are
        // replaced, while the two-field overload replaces the path and keeps created.
        await PS.UpdateTable("T", Tracks(("a", "/new/a.kfn", "2021-01-01 00:00:00"), ("b", "/b.kfn", null)));
        Assert.Equal(new[] { "/old/a.kfn", "/b.kfn" }, (await PS.GetTracksAsync("T")).Select(t => t.path));

        await PS.UpdateTable("T", Tracks(("a", "/new/a.kfn", "2021-01-01 00:00:00")), updateExisting: true);
        Assert.Equal(("/new/a.kfn", "2021-01-01 00:00:00"), (await PS.GetTracksAsync("T")).Select(t => (t.path, t.created)).First());

        await PS.UpdateTable("T", new List<(string name, string path)> { ("a", "/third/a.kfn"), ("c", "/c.kfn") }, updateExisting: true);
        var tracks = await PS.GetTracksAsync("T");
        Assert.Equal(new[] { "/third/a.kfn", "/b.kfn", "/c.kfn" }, tracks.Select(t => t.path));
        Assert.Equal("2021-01-01 00:00:00", tracks[0].created);
    }

    [Fact]
    public async Task ChangePathDeleteClearAndDrop()
    {
        await PS.CreateTable("T", Tracks(("a", "/a.kfn", null), ("b", "/b.kfn", null), ("c", "http://h/c.kfn", null)));
        // Both path updates find a row by its current path, as DeleteTrack does.
        await PS.ChangePath("T", "/a.kfn", "/moved/a.kfn");
        await PS.UpdatePathByOldPath("T", "http://h/c.kfn", "/local/c.kfn");
        await PS.DeleteTrack("T", "/b.kfn");
        Assert.Equal(new[] { "/moved/a.kfn", "/local/c.kfn" }, (await PS.GetTracksAsync("T")).Select(t => t.path));

        await PS.ClearTable("T");
        Assert.Empty(await PS.GetTracksAsync("T"));

        await PS.AddTracks("T", "x", "/x.kfn");
        await PS.DeleteTable("T");
        // A dropped or never-created table reads as an empty list, and UpdateTable creates a
        // missing one.
        Assert.Empty(await PS.GetTracksAsync("T"));
        Assert.Empty(await PS.GetTracksAsync("NeverCreated"));
        await PS.UpdateTable("NeverCreated", Tracks(("n", "/n.kfn", null)));
        Assert.Single(await PS.GetTracksAsync("NeverCreated"));
    }

    [Fact]
    public async Task WhileBusy_CallsReturnWithoutWork()
    {
        await PS.CreateTable("T", Tracks(("a", "/a.kfn", null)));
        // While busy, writes are skipped silently and a read gives null, unlike a missing table's
        // empty list.
        SQL.isBusy = true;
        await PS.AddTracks("T", "b", "/b.kfn");
        await PS.DeleteTrack("T", "/a.kfn");
        await PS.CreateTable("Other", Tracks(("o", "/o.kfn", null)));
        Assert.Null(await PS.GetTracksAsync("T"));
        SQL.isBusy = false;
        Assert.Equal(new[] { "a" }, (await PS.GetTracksAsync("T")).Select(t => t.name));
        Assert.Empty(await PS.GetTracksAsync("Other"));
    }
}

public class WebSyncTests : TestBase
{
    private static List<(string name, string path, string created)> Server(params (string, string, string)[] tracks) => tracks.ToList();

    [Fact]
    public async Task Synchronize_InsertsUpdatesKeepsDownloadsAndDeletes()
    {
        await PS.SynchronizeWebPlaylist("Web", Server(
            ("keep", "http://h/keep.kfn", "2024-01-01 00:00:00"),
            ("newer", "http://h/newer.kfn", "2024-01-01 00:00:00"),
            ("moved", "http://h/moved.kfn", "2024-01-01 00:00:00"),
            ("gone", "http://h/gone.kfn", "2024-01-01 00:00:00")));
        string keepLocal = NewFile("dl/keep.kfn");
        string newerLocal = NewFile("dl/newer.kfn");
        // The two rows take local paths, as a finished download would record.
        await PS.UpdatePathByOldPath("Web", "http://h/keep.kfn", keepLocal);
        await PS.UpdatePathByOldPath("Web", "http://h/newer.kfn", newerLocal);

        // Expected: "keep", unchanged on the server, keeps its local download; "newer", with a
        // later created value, returns to the server address; "moved", still on a server address,
        // takes the new one; "gone" is deleted and "added" inserted.
        await PS.SynchronizeWebPlaylist("Web", Server(
            ("keep", "http://h/keep.kfn", "2024-01-01 00:00:00"),
            ("newer", "http://h/newer.kfn", "2024-06-01 00:00:00"),
            ("moved", "http://h2/moved.kfn", "2024-01-01 00:00:00"),
            ("added", "http://h/added.kfn", "2024-02-01 00:00:00")));

        var rows = (await PS.GetTracksAsync("Web")).ToDictionary(t => t.name);
        Assert.Equal(new[] { "added", "keep", "moved", "newer" }, rows.Keys.OrderBy(k => k));
        Assert.Equal(keepLocal, rows["keep"].path);
        Assert.Equal(("http://h/newer.kfn", "2024-06-01 00:00:00"), (rows["newer"].path, rows["newer"].created));
        Assert.Equal("http://h2/moved.kfn", rows["moved"].path);
        Assert.Equal("http://h/added.kfn", rows["added"].path);
    }

    [Fact]
    public async Task Upsert_OfAPartialList_UpdatesNewerAndInsertsButKeepsTheRest()
    {
        await PS.CreateTable("T", Server(("a", "/a.kfn", "2024-01-01 00:00:00"), ("b", "/b.kfn", "2024-01-01 00:00:00"), ("c", "/c.kfn", null)));
        // "a" is newer and replaced, "b" is older and ignored, unlisted "c" stays and "d" is
        // inserted; unlike synchronisation, nothing is deleted.
        await PS.UpsertIfNewerByCreated("T", Server(("a", "/new/a.kfn", "2024-06-01 00:00:00"), ("b", "/old/b.kfn", "2023-01-01 00:00:00"), ("d", "/d.kfn", null)));
        Assert.Equal(new[] { "/new/a.kfn", "/b.kfn", "/c.kfn", "/d.kfn" }, (await PS.GetTracksAsync("T")).Select(t => t.path));
    }

    [Fact]
    public async Task Synchronize_RefusesSuspiciousLists_AndKeepsTheTable()
    {
        // Twenty rows set the baseline the size check compares against.
        var twenty = Enumerable.Range(0, 20).Select(i => ($"t{i:00}", $"http://h/{i}.kfn", "2024-01-01 00:00:00")).ToList();
        await PS.SynchronizeWebPlaylist("Web", twenty);

        // Each refusal throws InvalidDataException, clears the busy flag and leaves the 20 rows:
        // an empty list, a blank name, an empty path, or 9 rows. Ten rows are accepted and replace
        // the table, so the cut lies between 9 and 10 of 20.
        await Assert.ThrowsAsync<InvalidDataException>(async () => await PS.SynchronizeWebPlaylist("Web", Server()));
        await Assert.ThrowsAsync<InvalidDataException>(async () => await PS.SynchronizeWebPlaylist("Web", Server(("ok", "http://h/1.kfn", null), (" ", "http://h/x.kfn", null))));
        await Assert.ThrowsAsync<InvalidDataException>(async () => await PS.SynchronizeWebPlaylist("Web", Server(("ok", "http://h/1.kfn", null), ("no path", "", null))));
        await Assert.ThrowsAsync<InvalidDataException>(async () => await PS.SynchronizeWebPlaylist("Web", twenty.Take(9).ToList()));
        Assert.False(SQL.isBusy);
        Assert.Equal(20, (await PS.GetTracksAsync("Web")).Count);

        await PS.SynchronizeWebPlaylist("Web", twenty.Take(10).ToList());
        Assert.Equal(10, (await PS.GetTracksAsync("Web")).Count);
    }
}

public class PlaylistsInfoTests : TestBase
{
    [Fact]
    public async Task AddGetAllAndDelete()
    {
        // A second "Web" add with type 2 leaves the first row unchanged and adds none.
        await SQL.PlaylistsInfo.AddPlaylistInfo("Web", 1, "1.01.2099", "http://h/c", "user", "pw");
        await SQL.PlaylistsInfo.AddPlaylistInfo("Web", 2);
        await SQL.PlaylistsInfo.AddPlaylistInfo(new SQL.PlaylistInfo("Local", 2, null, "/music", null, null));

        var web = await SQL.PlaylistsInfo.GetPlaylistInfo("Web");
        Assert.Equal((1, "1.01.2099", "http://h/c", "user", "pw"), (web.Type, web.Date, web.Url, web.Login, web.Password));
        Assert.Equal(new[] { "Web", "Local" }, (await SQL.PlaylistsInfo.GetAllPlaylistsInfo()).Select(p => p.Name));

        await SQL.PlaylistsInfo.DeletePlaylistInfo("Web");
        Assert.Null(await SQL.PlaylistsInfo.GetPlaylistInfo("Web"));
        Assert.Single(await SQL.PlaylistsInfo.GetAllPlaylistsInfo());
    }

    [Theory]
    [InlineData(-1, "d.MM.yyyy", true)]
    [InlineData(0, "dd.MM.yyyy", false)]
    [InlineData(30, "d.MM.yyyy", false)]
    [InlineData(-30, "yyyy-MM-dd", false)]
    public void IsOutDate_OnlyForPastDayMonthYearDates(int days, string format, bool expected)
    {
        // Only a past date in d.MM.yyyy form is outdated: yesterday counts; today, a future date
        // and a past year-month-day date do not. The invariant culture keeps the dots.
        string date = DateTime.Today.AddDays(days).ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(expected, new SQL.PlaylistInfo("n", 1, date, null, null, null).isOutdated);
    }
}

public class PlaylistTests : TestBase
{
    [Fact]
    public async Task InitializePlaylist_CreatesTableAndInfoRowOnce()
    {
        var playlist = new SQL.Playlist(new SQL.PlaylistInfo("Mine", 0), new List<(string name, string path, string created)> { ("a", "/a.kfn", null) });
        // A second initialisation must not duplicate the track or the info row.
        await playlist.InitializePlaylistAsync();
        await playlist.InitializePlaylistAsync();

        Assert.Single(await PS.GetTracksAsync("Mine"));
        Assert.Single(await SQL.PlaylistsInfo.GetAllPlaylistsInfo(), p => p.Name == "Mine");

        // Started while the tracks database is busy, it waits and then creates its table
        var later = new SQL.Playlist(new SQL.PlaylistInfo("Later", 0), new List<(string name, string path, string created)> { ("b", "/b.kfn", null) });
        SQL.isBusy = true;
        // Unlike the static calls, initialisation started while busy waits: the flag drops after
        // 50 ms and the table is then created.
        var init = later.InitializePlaylistAsync().AsTask();
        await Task.Delay(50);
        SQL.isBusy = false;
        await init;
        Assert.Single(await PS.GetTracksAsync("Later"));
    }

    [Fact]
    public void FolderPlaylist_ScansSupportedFilesInSubfolders()
    {
        new GameObject("Collection").AddComponent<CollectionController>();
        string folder = NewFolder("music");
        foreach (var name in new[] { "a.kfn", "b.vkz", "c.cdg", "sub/d.mp4", "sub/deeper/e.lrc", "f.mp3", "._g.kfn", "h.txt" })
            NewFile("music/" + name);

        // Type 2 marks a folder playlist. The scan reaches nested folders, keeps kfn, vkz, cdg,
        // mp4, lrc and mp3 files named with their extension, and skips the "._" file and the .txt.
        var playlist = new SQL.Playlist("Folder", folder);
        Assert.Equal(2, playlist.playlistInfo.Type);
        Assert.Equal(new[] { "a.kfn", "b.vkz", "c.cdg", "d.mp4", "e.lrc", "f.mp3" }, playlist.list.Select(t => t.name).OrderBy(n => n));

        NewFile("more/i.kfn");
        // A second folder's files are appended: seven entries, the new one last with a
        // forward-slash path.
        playlist.AddTracks(Path.Combine(DataDir, "more"));
        Assert.Equal(7, playlist.list.Count);
        Assert.EndsWith("more/i.kfn", playlist.list.Last().path);
    }
}
