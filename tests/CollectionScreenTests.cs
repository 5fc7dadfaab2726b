/*
 * Drives the example scene's collection screen through simulated pointer, key and click input, and
 * asserts on its lists, its status line and the controller's queue and order lists. Each test
 * first stores playlists and tracks through the SQL helpers, then calls LoadScene, which restarts
 * the scene on that data and waits for the collection to load. CollectionTestBase supplies the
 * shared lookups: list views by name, shown names read from item tuples, rendered rows found by
 * index, and the buttons of the open context menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using PS = SQL.PlaylistStatic;

/// <summary>The collection screen of the example's scene, loaded with the given tracks.</summary>
public abstract class CollectionTestBase : TestBase
{
    protected static VisualElement Root => Scene.Document.rootVisualElement;
    protected static ListView CollectionList => Root.Q<ListView>("collection-list");
    protected static ListView QueueList => Root.Q<ListView>("playlist-list");
    protected static CollectionController Controller => Scene.Collection;

    protected void LoadScene(params (string name, string path, string created)[] tracks)
    {
        // With no tracks no Tracks table is written, and Restart then waits for an empty
        // collection.
        if (tracks.Length > 0) Await(PS.CreateTable("Tracks", tracks.ToList()));
        Restart(tracks.Length);
    }

    /// <summary>Loads the scene again on the stored data, as a new start of the program does.</summary>
    protected static void Restart(int expectedTracks)
    {
        Host.Reset();
        Scene.Load();
        // The ?. makes a still-null itemsSource compare false instead of throwing; the status must
        // also match, reading Collection loaded: 2 for two tracks.
        Until(() => CollectionList.itemsSource?.Count == expectedTracks && Scene.StatusText.text == $"Collection loaded: {expectedTracks}", "the collection loads");
    }

    /// <summary>
    /// Items are read as three-string tuples with the name first, so the names come in the list's
    /// current order; an item of another type makes the cast throw.
    /// </summary>
    protected static List<string> Shown(ListView list) => list.itemsSource.Cast<object>().Select(o => ((ValueTuple<string, string, string>)o).Item1).ToList();
    protected static List<string> Queue => Controller._allTracksPlaylist.Select(t => t.name).ToList();
    /// <summary>
    /// Rows are found by the index held in the third part of their userData tuple, not by child
    /// position; First throws if no rendered row has that index.
    /// </summary>
    protected static VisualElement Row(ListView list, int index) => list.Children().First(r => ((ValueTuple<string, string, int, string>)r.userData).Item3 == index);
    protected static string[] Columns(VisualElement row) => row.Children().Select(c => ((Label)c).text).ToArray();
    protected static Vector2 Center(VisualElement e) => e.worldBound.center;
    /// <summary>
    /// Includes inactive buttons; with no menu open it gives an empty array, which is how the queue
    /// test checks that a menu has closed.
    /// </summary>
    protected static UnityEngine.UI.Button[] MenuButtons => Scene.DialogLayer.GetComponentInChildren<PrefabContextMenu>()?.GetComponentsInChildren<UnityEngine.UI.Button>(true) ?? new UnityEngine.UI.Button[0];

    protected static void Click(GameObject target)
    {
        // Running one frame after the click lets its handler's changes land before the caller
        // asserts.
        Host.UiClick(target, target.transform.position);
        Host.Frame();
    }

    /// <summary>
    /// Indexes follow the menu's button order: in the queue, 2 moves a row up, 3 moves it down and
    /// 4 removes it.
    /// </summary>
    protected static void ClickMenuButton(int index) => Click(MenuButtons[index].gameObject);
}

public class CollectionScreenTests : CollectionTestBase
{
    private void Search(string text)
    {
        Root.Q<TextField>("collection-search").value = text;
        // A running search leaves the status ending in ...; once the search is done, the status
        // reads Search completed: N.
        Until(() => !Scene.StatusText.text.EndsWith("..."), "the search ends");
    }

    [Fact]
    public void StartUp_LoadsCollectionsAndFillsAllSixColumns()
    {
        string song = NewMp3("m/Song.mp3", LrcLyrics.Header + "\n[00:01.00]<00:01.00>la<00:02.00>");
        Await(PS.CreateTable("Favourites", new List<(string, string, string)> { ("Song", song, null) }));
        Await(SQL.PlaylistsInfo.AddPlaylistInfo("Web", 1, null, "http://127.0.0.1:1/c", "u", "p"));
        Await(PS.CreateTable("Web", new List<(string, string, string)> { ("Song", song, null), ("Remote", "http://h/remote.kfn", null) }));
        Await(SQL.PlaylistsInfo.AddPlaylistInfo("Local", 2, null, DataDir, null, null));

        LoadScene(("Song", song, null), ("Other", "/m/other.kfn", null));

        // Favourites is not among the global lists, and Web keeps both of its tracks, the remote
        // one included.
        Assert.Equal(new[] { "Web", "Local" }, ApplicationData.globalKaraokeLists.Select(p => p.playlistInfo.Name));
        Assert.Equal(2, ApplicationData.globalKaraokeLists[0].list.Count);
        // Song is in Web and in the favourites and has LRC lyrics, hence Web, MP3, Web, LRC and ★.
        // Other is in no collection, hence All tracks and empty cells.
        Assert.Equal(new[] { "Song", "Web", "MP3", "Web", "LRC", "★" }, Columns(Row(CollectionList, Shown(CollectionList).IndexOf("Song"))));
        Assert.Equal(new[] { "Other", "All tracks", "KFN", "", "", "☆" }, Columns(Row(CollectionList, Shown(CollectionList).IndexOf("Other"))));
        Assert.Empty(Host.Exceptions);
    }

    [Fact]
    public void Search_MatchesEveryWordIgnoringCaseAndDiacritics_AndDropsOvertakenResults()
    {
        Await(SQL.PlaylistsInfo.AddPlaylistInfo("Other", 0));
        Await(PS.CreateTable("Other", new List<(string, string, string)> { ("Über Elsewhere", "/o/e.kfn", null) }));
        LoadScene(("Über Alles", "/m/1.kfn", null), ("Alles Klar", "/m/2.kfn", null), ("Nothing", "/m/3.kfn", null));

        // Every word must match, in any order, ignoring case and diacritics: alles uber finds Über
        // Alles but not Alles Klar, which lacks uber.
        Search("alles uber");
        Assert.Equal(new[] { "Über Alles" }, Shown(CollectionList));
        Assert.Equal("Search completed: 1", Scene.StatusText.text);

        // The static flag adds other playlists to the search, here Über Elsewhere, and is reset at
        // once; the result is sorted because its order is not part of the check.
        ApplicationData.findAllTabs = true;
        Search("UBER");
        ApplicationData.findAllTabs = false;
        Assert.Equal(new[] { "Über Alles", "Über Elsewhere" }, Shown(CollectionList).OrderBy(n => n));

        Search("");
        Assert.Equal(3, CollectionList.itemsSource.Count);

        // A search whose version has been overtaken leaves the list alone
        var search = typeof(CollectionController).GetMethod("SearchTracksAsync", BindingFlags.Instance | BindingFlags.NonPublic);
        // The query nothing would otherwise match the Nothing track and leave one row, so a count
        // still at 3 shows the result was dropped.
        Await((Cysharp.Threading.Tasks.UniTask)search.Invoke(Controller, new object[] { "nothing", -1, null }));
        Assert.Equal(3, CollectionList.itemsSource.Count);
    }

    [Theory]
    [InlineData("name", "Alpha,Bravo,Charlie", "Charlie,Bravo,Alpha")]
    [InlineData("source", "Charlie,Alpha,Bravo", "Bravo,Alpha,Charlie")]
    [InlineData("type", "Charlie,Alpha,Bravo", "Bravo,Alpha,Charlie")]
    [InlineData("online", "Bravo,Charlie,Alpha", "Alpha,Bravo,Charlie")]
    [InlineData("content", "Alpha,Charlie,Bravo", "Bravo,Alpha,Charlie")]
    [InlineData("favourite", "Alpha,Charlie,Bravo", "Bravo,Alpha,Charlie")]
    public void HeaderClick_SortsByColumn_AndASecondClickReverses(string column, string ascending, string descending)
    {
        string bravo = NewMp3("m/b.mp3", LrcLyrics.Header + "\n[00:01.00]la");
        Await(SQL.PlaylistsInfo.AddPlaylistInfo("Web", 1, null, "http://h/c", null, null));
        Await(PS.CreateTable("Web", new List<(string, string, string)> { ("Alpha", "/m/a.kfn", null) }));
        Await(SQL.PlaylistsInfo.AddPlaylistInfo("Zeta", 2, null, DataDir, null, null));
        Await(PS.CreateTable("Zeta", new List<(string, string, string)> { ("Bravo", bravo, null) }));
        Await(PS.CreateTable("Favourites", new List<(string, string, string)> { ("Bravo", bravo, null) }));
        // Per column, source sorts as All tracks, Web, Zeta and type as CDG, KFN, MP3. Bravo alone
        // is a favourite and has lyrics, so those two sorts put it last.
        LoadScene(("Charlie", "/m/c.cdg", null), ("Bravo", bravo, null), ("Alpha", "/m/a.kfn", null));

        var header = Root.Q<Label>(column + "-header");
        Host.Click(Center(header));
        Until(() => string.Join(",", Shown(CollectionList)) == ascending, "ascending order");
        Assert.EndsWith("▲", header.text);
        Host.Click(Center(header));
        // Descending is not a plain reverse: tied rows keep their ascending order, so favourite
        // gives Alpha, Charlie, Bravo and then Bravo, Alpha, Charlie.
        Until(() => string.Join(",", Shown(CollectionList)) == descending, "descending order");
        Assert.EndsWith("▼", header.text);
    }

    [Theory]
    [InlineData("Élan", "Elan")]
    [InlineData("Ёлка", "Елка")]
    [InlineData("Crème brûlée", "Creme brulee")]
    [InlineData("", "")]
    [InlineData(null, null)]
    public void RemoveDiacritics_DropsCombiningMarks(string text, string expected)
    {
        // Null gives null, and Ё becoming Е shows that Cyrillic letters lose their marks too.
        Assert.Equal(expected, CollectionController.RemoveDiacritics(text));
    }

    [Fact]
    public void DraggingARowOverTheQueue_ShowsTheGhostAndAddsTheTrack()
    {
        LoadScene(("Alpha", "/m/a.kfn", "2024-01-01"));
        var row = Row(CollectionList, 0);
        var ghost = Scene.MainCanvas.transform.GetComponentsInChildren<RectTransform>(true).First(t => t.name == "DragGhost").gameObject;

        Host.PointerDown(Center(row));
        // A 5 pixel move leaves the ghost hidden, while 20 pixels shows it with the track's name
        // and path.
        Host.PointerMove(Center(row) + new Vector2(5, 0));
        Assert.False(ghost.activeSelf);
        Host.PointerMove(Center(row) + new Vector2(20, 0));
        Assert.True(ghost.activeSelf);
        Assert.Equal(new[] { "Alpha", "/m/a.kfn" }, ghost.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text));
        Host.PointerMove(Center(QueueList));
        Host.PointerUp(Center(QueueList));
        Host.Frame();

        // The drop hides the ghost, appends the track, sets the queue button to Queue 1 and labels
        // the row 1. Alpha.
        Assert.False(ghost.activeSelf);
        Assert.Equal(new[] { "Alpha" }, Queue);
        Assert.Equal("Queue 1", InitUIToolkit.Instance.playlistPlaylistBtn.text);
        Assert.Equal("1. Alpha", Row(QueueList, 0).Q<Label>().text);
    }

    [Fact]
    public void QueueRows_ReorderByDragAndThroughTheirMenu()
    {
        LoadScene();
        foreach (var name in new[] { "A", "B", "C", "D" }) Controller.AddToPlaylist(name, "/m/" + name + ".kfn", null);
        Host.Frame();

        // A row dropped on another row takes that row's index: A dropped onto row 2 gives B, C, A,
        // D.
        Host.PointerDown(Center(Row(QueueList, 0)));
        Host.PointerMove(Center(Row(QueueList, 2)));
        Host.PointerUp(Center(Row(QueueList, 2)));
        Assert.Equal(new[] { "B", "C", "A", "D" }, Queue);

        // Dropped back on its own slot, or above the list, or outside it
        Host.PointerDown(Center(Row(QueueList, 3)));
        Host.PointerMove(Center(Row(QueueList, 3)) + new Vector2(40, 0));
        Host.PointerUp(Center(Row(QueueList, 3)) + new Vector2(40, 0));
        Assert.Equal(new[] { "B", "C", "A", "D" }, Queue);
        Host.PointerDown(Center(Row(QueueList, 3)));
        // A drop just inside the list's top edge puts D first; a drop at (10, 10), outside the
        // list, changes nothing.
        Host.PointerMove(new Vector2(Center(QueueList).x, QueueList.worldBound.yMin + 2));
        Host.PointerUp(new Vector2(Center(QueueList).x, QueueList.worldBound.yMin + 2));
        Assert.Equal(new[] { "D", "B", "C", "A" }, Queue);
        Host.PointerDown(Center(Row(QueueList, 0)));
        Host.PointerMove(new Vector2(10, 10));
        Host.PointerUp(new Vector2(10, 10));
        Assert.Equal(new[] { "D", "B", "C", "A" }, Queue);

        // With 1 as the second argument, the press opens the row's menu instead of starting a
        // drag.
        Host.PointerDown(Center(Row(QueueList, 1)), 1);
        ClickMenuButton(2);
        Assert.Equal(new[] { "B", "D", "C", "A" }, Queue);
        Host.PointerDown(Center(Row(QueueList, 0)), 1);
        ClickMenuButton(3);
        Assert.Equal(new[] { "D", "B", "C", "A" }, Queue);
        Host.PointerDown(Center(Row(QueueList, 3)), 1);
        ClickMenuButton(4);
        Assert.Equal(new[] { "D", "B", "C" }, Queue);
        Assert.Equal("Queue 3", InitUIToolkit.Instance.playlistPlaylistBtn.text);
        Host.PointerDown(Center(Row(QueueList, 0)), 1);
        ClickMenuButton(0);
        Assert.Empty(MenuButtons);
        // Button 1 takes D out of the queue.
        Host.PointerDown(Center(Row(QueueList, 0)), 1);
        ClickMenuButton(1);
        Assert.Equal(new[] { "B", "C" }, Queue);
    }

    [Fact]
    public void Orders_BlinkUntilShown_AndTheirMenuMovesThemToTheQueue()
    {
        LoadScene();
        Controller.AddToOrder("First", "/m/1.kfn", "Team");
        Controller.AddToOrder("Second", "/m/2.kfn", "");
        var ordersButton = InitUIToolkit.Instance.playlistOrderBtn;
        // Each order makes the button blink and show the count; ten frames later its opacity is
        // below 1.
        Assert.True(ordersButton.ClassListContains("blink"));
        Assert.Equal("Orders 2", ordersButton.text);
        Host.RunFrames(10);
        Assert.True(ordersButton.style.opacity.value < 1f);

        Host.Click(Center(ordersButton));
        Host.Frame();
        // Showing the orders stops the blinking, and a team name follows a dash in the row label.
        Assert.False(ordersButton.ClassListContains("blink"));
        Assert.Equal("1. First — Team", Row(QueueList, 0).Q<Label>().text);

        Host.PointerDown(Center(Row(QueueList, 1)), 1);
        ClickMenuButton(2);
        Assert.Equal(new[] { "Second", "First" }, Controller._allTracksOrder.Select(t => t.name));
        Host.PointerDown(Center(Row(QueueList, 0)), 1);
        ClickMenuButton(3);
        // Button 3 put Second back under First, so button 1 now moves First into the queue with
        // its team name kept.
        Host.PointerDown(Center(Row(QueueList, 0)), 1);
        ClickMenuButton(1);
        Assert.Equal(new[] { "Second" }, Controller._allTracksOrder.Select(t => t.name));
        Assert.Equal(new[] { "First" }, Queue);
        Assert.Equal("Team", Controller._allTracksPlaylist[0].teamName);
        Host.PointerDown(Center(Row(QueueList, 0)), 1);
        ClickMenuButton(4);
        Assert.Empty(Controller._allTracksOrder);
        Assert.Equal("Orders", ordersButton.text);

        // With the flag set, a new order goes straight to the queue; the flag is cleared again
        // right after.
        ApplicationData.orderToPlaylist = true;
        Controller.AddToOrder("Direct", "/m/d.kfn", "");
        ApplicationData.orderToPlaylist = false;
        Assert.Equal(new[] { "First", "Direct" }, Queue);
    }

    [Fact]
    public void StarClickTogglesTheFavourite_WithoutStartingADrag()
    {
        LoadScene(("Alpha", "/m/a.kfn", null));
        var star = Row(CollectionList, 0).Q<Label>("favourite-label");

        // Although the pointer is released 50 pixels away, the press on the star toggles the
        // favourite and drags nothing into the queue; storing the favourite is awaited.
        Host.PointerDown(Center(star));
        Host.PointerMove(Center(star) + new Vector2(50, 0));
        Host.PointerUp(Center(star) + new Vector2(50, 0));
        Assert.Equal("★", star.text);
        Assert.Empty(Queue);
        Until(() => StoredPaths("Favourites").Length == 1, "the favourite is stored");

        Host.Click(Center(star));
        Assert.Equal("☆", star.text);
        Until(() => StoredPaths("Favourites").Length == 0, "the favourite is removed");
    }

    [Fact]
    public void SettingsButton_OpensThePanel_EscapeClosesIt()
    {
        LoadScene();
        // Runs twice to show that the panel reopens after Escape has closed it.
        for (int i = 0; i < 2; i++)
        {
            ClickAt(Scene.SettingsButton.transform.position);
            Assert.True(Scene.Settings.activeSelf);
            Assert.True(ApplicationData.nowInSettings);

            Host.KeyDown(KeyCode.Escape);
            Host.Frame();
            Assert.False(Scene.Settings.activeSelf);
            Assert.False(ApplicationData.nowInSettings);
        }
    }
}
