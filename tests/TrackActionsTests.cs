/*
 * Drives the per-row actions of the collection list through the UI, much as a user would. A
 * button-1 pointer-down on a row opens its context menu, and a menu button is then clicked by
 * index. Judging by the checks, the indices are 0 show in folder, 1 order, 2 favourite, 3 delete,
 * 4 info, 5 copy with cover, 6 QR code, 8 create or clear LRC and 9 editor. Each outcome is read
 * back from the scene, the dialog layer, files on disk and the tables that StoredPaths reads.
 * Outside programs are replaced: an xdg-open script placed first on PATH stands in for the file
 * manager, and the folder picker is answered through standard input. The last tests cover menu
 * placement and closing, dropping files, and UI hit order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class TrackActionsTests : CollectionTestBase
{
    /// <summary>Standard input that answers the file dialog only when the test says so.</summary>
    private sealed class DialogAnswers : TextReader
    {
        /// <summary>
        /// The test adds lines here as answers. ReadLine blocks in Take until a line arrives, so
        /// code reading standard input waits until the test chooses to answer.
        /// </summary>
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        public override string ReadLine() => Lines.Take();
    }

    /// <summary>
    /// Captured at construction so that Dispose can put standard input back. Otherwise a
    /// DialogAnswers reader would remain as the input of the next test.
    /// </summary>
    private readonly TextReader originalInput = Console.In;

    /// <summary>
    /// Standard input is restored before the base class resets the host and deletes the data
    /// folder.
    /// </summary>
    public override void Dispose()
    {
        Console.SetIn(originalInput);
        base.Dispose();
    }

    /// <summary>
    /// Presses pointer button 1 at the centre of the row, which these tests use to open that row's
    /// context menu.
    /// </summary>
    private void OpenMenu(int row) => Host.PointerDown(Center(Row(CollectionList, row)), 1);

    /// <summary>
    /// The last Dialog under the dialog layer is taken as the most recently opened one. The value
    /// is null when no dialog is open.
    /// </summary>
    private static Dialog OpenDialog => Scene.DialogLayer.GetComponentsInChildren<Dialog>().LastOrDefault();
    /// <summary>
    /// Skips the dialog's first TMP_Text and returns the second one, which the tests compare with
    /// message bodies. The null from OpenDialog passes through when no dialog is open.
    /// </summary>
    private static string DialogText => OpenDialog?.GetComponentsInChildren<TMP_Text>().Skip(1).First().text;

    [Fact]
    public void ShowInFolder_RunsTheFileManager_OrSaysTheFileIsMissing()
    {
        string song = NewFile("m/song.kfn");
        string bin = NewFolder("bin");
        // The script writes its arguments to opened.txt. It is placed in a folder that goes before
        // the existing PATH, so this xdg-open is found first.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$@\" > {DataDir}/opened.txt\n");
        // Without the execute bit the shell script could not be started as a program.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // Going by the checks below, "gone" is listed first. Row 1 is therefore the existing
            // song, and row 0 is a path that has no file behind it.
            LoadScene(("song", song, null), ("gone", DataDir + "/m/gone.kfn", null));
            OpenMenu(1);
            ClickMenuButton(0);
            // The check waits for the newline that echo writes last, so the file is not read while
            // it is only partly written.
            Until(() => File.Exists(DataDir + "/opened.txt") && File.ReadAllText(DataDir + "/opened.txt").EndsWith("\n"), "the file manager runs");
            // The file manager receives the folder that holds the track, not the track file
            // itself.
            Assert.Equal(Path.GetDirectoryName(song), File.ReadAllText(DataDir + "/opened.txt").Trim());

            OpenMenu(0);
            ClickMenuButton(0);
            Assert.Equal("File not found", DialogText);
        }
        finally
        {
            // PATH is restored even when an assertion fails, so later tests reach the real
            // programs again.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void Order_AsksThenOrdersLocalTracks_WithTheirCollectionAsTeam()
    {
        // Registers a collection named "Team" whose table lists the local track. The order should
        // carry that collection's name as the team name.
        Await(SQL.PlaylistsInfo.AddPlaylistInfo("Team", 2, null, DataDir, null, null));
        Await(SQL.PlaylistStatic.CreateTable("Team", new List<(string, string, string)> { ("local", "/m/local.kfn", null) }));
        LoadScene(("local", "/m/local.kfn", null), ("web", "http://h/web.kfn", null));

        OpenMenu(0);
        ClickMenuButton(1);
        // The first click only opens a confirmation. The order is placed by OK.
        Click(OpenDialog.okButton.gameObject);
        // Only the local track is ordered. Its teamName is taken from the collection whose table
        // contains its path.
        Assert.Equal(new[] { ("local", "/m/local.kfn", "Team") }, Controller._allTracksOrder.Select(t => (t.name, t.path, t.teamName)));

        OpenMenu(1);
        ClickMenuButton(1);
        // A web track produces an explanatory dialog instead of an order. After OK the order list
        // still holds just one entry.
        Assert.Equal("This is a queue function only for track tracks.", DialogText);
        Click(OpenDialog.okButton.gameObject);
        Assert.Single(Controller._allTracksOrder);
    }

    [Fact]
    public void Favourite_FromTheMenu_PersistsAcrossARestart()
    {
        LoadScene(("song", "/m/song.kfn", null));
        OpenMenu(0);
        // The button's label depends on the current state: "Add" before the click, and "Remove"
        // once the track is a favourite.
        Assert.Equal("Add to favourites", MenuButtons[2].GetComponentInChildren<TMP_Text>().text);
        ClickMenuButton(2);
        Assert.Equal("★", Row(CollectionList, 0).Q<Label>("favourite-label").text);
        // The row updates at once, but storing happens in the background, so frames run until the
        // Favourites table holds the path.
        Until(() => StoredPaths("Favourites").Length == 1, "the favourite is stored");

        // After Restart, both the star and the "Remove" label are still expected, so the state has
        // to come back from what was stored.
        Restart(1);
        Assert.Equal("★", Row(CollectionList, 0).Q<Label>("favourite-label").text);
        OpenMenu(0);
        Assert.Equal("Remove from favourites", MenuButtons[2].GetComponentInChildren<TMP_Text>().text);
    }

    [Fact]
    public void Delete_AfterConfirmation_RemovesFromTableAndList()
    {
        LoadScene(("a", "/m/a.kfn", null), ("b", "/m/b.kfn", null));
        OpenMenu(1);
        ClickMenuButton(3);
        // The first attempt is cancelled. Both rows must then still be listed.
        Click(OpenDialog.cancelButton.gameObject);
        Assert.Equal(2, CollectionList.itemsSource.Count);

        OpenMenu(1);
        ClickMenuButton(3);
        Assert.Equal("Confirm deletion b?", DialogText);
        Click(OpenDialog.okButton.gameObject);
        // Deleting the second row leaves only "a", and the selection moves to the remaining index
        // 0.
        Assert.Equal(new[] { "a" }, Shown(CollectionList));
        Assert.Equal(0, CollectionList.selectedIndex);
        // Removal from the table finishes later than removal from the list, so the check waits for
        // it.
        Until(() => StoredPaths("Tracks").SequenceEqual(new[] { "/m/a.kfn" }), "the track leaves its table");
    }

    [Fact]
    public void TrackInfo_ShowsCollectionDateSizeDurationAndTags()
    {
        // NewMp3 writes 20 silent frames. Title and artist tags are added afterwards with TagLib
        // for the info dialog to show.
        string song = NewMp3("m/song.mp3");
        var file = TagLib.File.Create(song);
        file.Tag.Title = "A Title";
        file.Tag.Performers = new[] { "Singer" };
        file.Save();
        // The third tuple element is the date that the info dialog shows.
        LoadScene(("song", song, "2024-05-01 10:00:00"), ("web", "http://h/web.kfn", null));

        OpenMenu(0);
        ClickMenuButton(4);
        // The dialog text arrives asynchronously. Waiting for "Duration" ensures the full text is
        // present before it is split into lines.
        Until(() => DialogText?.Contains("Duration") == true, "the info dialog opens");
        // The size is the real file length in KB with at most one decimal. The duration is 00:00
        // because 20 frames of 1152 samples at 44.1 kHz last about 0.52 s.
        Assert.Equal(new[] { "Collection: All tracks", "Date: 2024-05-01 10:00:00", $"Size: {new FileInfo(song).Length / 1024.0:0.#} KB", "Duration: 00:00", "Title: A Title", "Artist: Singer" },
            DialogText.Split('\n'));

        OpenMenu(1);
        ClickMenuButton(4);
        // A web track gives a message instead of metadata.
        Assert.Equal("This is a track metadata panel only for track tracks.", DialogText);
    }

    [Fact]
    public void CopyWithCover_PutsTrackAndCoverInThePickedFolder_WithTheBusyRotatorMeanwhile()
    {
        // The cover shares the track's base name in the same folder, which is how it is found and
        // copied along.
        string song = NewFile("m/song.kfn", "karaoke");
        NewFile("m/song.jpg", "cover");
        string target = NewFolder("copy");
        var answers = new DialogAnswers();
        // From here on, the folder picker reads its answer from the lines the test adds.
        Console.SetIn(answers);
        LoadScene(("song", song, null));

        OpenMenu(0);
        ClickMenuButton(5);
        // While the picker waits for an answer, the row shows a busy rotator. The check after the
        // copy expects it to be gone again.
        Assert.NotNull(Row(CollectionList, 0).Q<Label>("busy-rotator"));
        answers.Lines.Add(target);
        Until(() => Scene.StatusText.text.StartsWith("Track copied"), "the copy ends");
        Assert.Equal("karaoke", File.ReadAllText(Path.Combine(target, "song.kfn")));
        Assert.Equal("cover", File.ReadAllText(Path.Combine(target, "song.jpg")));
        Assert.Null(Row(CollectionList, 0).Q<Label>("busy-rotator"));

        OpenMenu(0);
        ClickMenuButton(5);
        // An empty line cancels the picker. The target then still holds only the two files from
        // the first copy.
        answers.Lines.Add("");
        Until(() => Scene.StatusText.text == "Copy canceled", "the copy is canceled");
        Assert.Equal(2, Directory.GetFiles(target).Length);
    }

    [Fact]
    public void QrCode_OfAWebTrack_HoldsItsUrl()
    {
        LoadScene(("web", "http://h/web.kfn", null));
        OpenMenu(0);
        ClickMenuButton(6);
        var texture = (Texture2D)Scene.DialogLayer.GetComponentInChildren<PrefabQRCodeDialog>().GetComponentInChildren<UnityEngine.UI.RawImage>().texture;

        // Builds the expected matrix with QRCoder at level Q and samples the centre of each module
        // cell. For example, a 330 px texture over 33 modules gives 10 px cells sampled at 5 px.
        // Texture rows count from the bottom, so y is flipped.
        var modules = new QRCoder.QRCodeGenerator().CreateQrCode("http://h/web.kfn", QRCoder.QRCodeGenerator.ECCLevel.Q).ModuleMatrix;
        int scale = texture.width / modules.Count;
        for (int y = 0; y < modules.Count; y++)
            for (int x = 0; x < modules.Count; x++)
                Assert.Equal(modules[y][x], texture.GetPixel(x * scale + scale / 2, texture.height - 1 - (y * scale + scale / 2)) == Color.black);
    }

    /// <summary>
    /// Names t00 to t39 are zero-padded so that alphabetical order matches numeric order. The date
    /// is left null.
    /// </summary>
    private static (string, string, string)[] Tracks(int count) => Enumerable.Range(0, count).Select(i => ($"t{i:00}", $"/m/{i:00}.kfn", (string)null)).ToArray();
    private static PrefabContextMenu[] Menus => Scene.DialogLayer.GetComponentsInChildren<PrefabContextMenu>();

    private static void RightClick(Vector2 at)
    {
        // Button 1 is clicked, then one frame runs so the menu exists before it is inspected.
        Host.Click(at, 1);
        Host.Frame();
    }

    /// <summary>A left click on the empty part of the queue list, beside any open menu.</summary>
    private static void ClickOutsideMenus()
    {
        // One frame runs after the click so that any menu has closed before the next check.
        Host.Click(new Vector2(1600, 600));
        Host.Frame();
    }

    private static string Lyrics(string mp3) => TagLib.File.Create(mp3).Tag.Lyrics;
    /// <summary>
    /// Finds the row by its shown name and reads its content column. A name that is not shown gives
    /// index -1.
    /// </summary>
    private static string Content(string name) => Row(CollectionList, Shown(CollectionList).IndexOf(name)).Q<Label>("content-label").text;

    [Fact]
    public void LrcButtons_ClearOrCreateMp3Lyrics_EditShowsOnlyForTimedLyrics()
    {
        // Lyrics with the header and timing marks count as timed lyrics, so the content column
        // reads "LRC".
        string timed = NewMp3("m/timed.mp3", LrcLyrics.Header + "\n[00:01.00]<00:01.00>la<00:02.00>");
        string plain = NewMp3("m/my song.mp3");
        LoadScene(("timed", timed, null), ("plain", plain, null), ("kfn", "/m/k.kfn", null));
        Assert.Equal("LRC", Content("timed"));

        OpenMenu(Shown(CollectionList).IndexOf("kfn"));
        // A .kfn row offers neither LRC button.
        Assert.False(MenuButtons[8].gameObject.activeSelf || MenuButtons[9].gameObject.activeSelf);
        // The open menu is closed before the next one opens, so MenuButtons refers to a single
        // menu.
        ClickOutsideMenus();

        OpenMenu(Shown(CollectionList).IndexOf("timed"));
        Assert.True(MenuButtons[9].gameObject.activeSelf);
        Assert.Equal("Clear LRC", MenuButtons[8].GetComponentInChildren<TextMeshProUGUI>().text);
        ClickMenuButton(8);
        // Clearing removes the lyrics from the mp3 file itself and empties the content column.
        Assert.True(string.IsNullOrEmpty(Lyrics(timed)));
        Assert.Equal("", Content("timed"));

        OpenMenu(Shown(CollectionList).IndexOf("plain"));
        Assert.False(MenuButtons[9].gameObject.activeSelf);
        Assert.Equal("Create LRC", MenuButtons[8].GetComponentInChildren<TextMeshProUGUI>().text);
        ClickMenuButton(8);
        // Without a NeuroCreator address, creating lyrics only reports an error.
        Until(() => DialogText == "NeuroCreator service address is not set in the settings", "the error dialog opens");

        // The local server provides the NeuroCreator service. The expected result times each word
        // of the file name "my song" one second apart: "my" at 0 s, "song" at 1 s, ending at 2 s.
        using var server = CollectionServer.Start(FreePort(), NewFolder("server"), "u", "p");
        ApplicationData.NeuroCreatorUrl = server.NeuroCreatorUrl;
        OpenMenu(Shown(CollectionList).IndexOf("plain"));
        ClickMenuButton(8);
        Until(() => Content("plain") == "LRC", "the created lyrics show in the content column");
        Assert.Equal(LrcLyrics.Header + "\n[00:00.00]<00:00.00>my <00:01.00>song<00:02.00>\n", Lyrics(plain));
        OpenMenu(Shown(CollectionList).IndexOf("plain"));
        ClickMenuButton(9);
        // The editor shows the words only, without timing marks.
        Assert.Equal("my song", Scene.EditorFullText.text);
    }

    [Fact]
    public void EditorCloseButton_GivesTheCollectionBack()
    {
        // A .lrc file on disk can be opened in the editor directly from menu button 9.
        LoadScene(("words", NewFile("m/words.lrc", "[00:01.00]<00:01.00>la<00:02.00>"), null));
        OpenMenu(0);
        ClickMenuButton(9);
        // ClickAt goes through a raycast, so the close button has to be the front-most target at
        // its position.
        ClickAt(Scene.EditorClose.transform.position);
        Assert.False(Scene.Editor.isActiveAndEnabled);

        OpenMenu(0);
        // Reopening through a real raycast click shows the editor canvas again, with the file's
        // words.
        ClickAt(MenuButtons[9].transform.position);
        Assert.True(Scene.Editor.canvas.isActiveAndEnabled);
        Assert.Equal("la", Scene.EditorFullText.text);
    }

    [Fact]
    public void RowMenu_ClosesOnAClickOutside_SoAnotherRightClickLeavesOneMenu()
    {
        // Forty rows put row 30 far down the list, near the bottom of the screen.
        LoadScene(Tracks(40));
        RightClick(Center(Row(CollectionList, 30)));
        var first = Menus.Single();
        RightClick(Center(Row(CollectionList, 0)));
        // A second right click replaces the first menu. Single fails if both remain.
        Assert.NotSame(first, Menus.Single());

        ClickOutsideMenus();
        Assert.Empty(Menus);
    }

    [Fact]
    public void RowMenu_StaysWholeOnScreen_PlacedAsBeforeWhereItFits()
    {
        LoadScene(Tracks(40));
        foreach (int row in new[] { 0, 15, 32 })
        {
            var click = Center(Row(CollectionList, row));
            RightClick(click);
            var menu = (RectTransform)Menus.Single().transform;
            // With the menu 620 units tall and centred on its position, the bottom edge y-310 must
            // be at least 0 and the top edge y+310 at most 1080.
            Assert.InRange(menu.position.y - 310, 0, 1080 - 620);
            // A row that leaves room keeps the earlier placement: 50 units right of the click, and
            // y flipped from screen space plus a sixth of the height. For example, a click at y
            // 500 gives 580 + 103.3.
            if (row == 15) Assert.Equal(new Vector3(click.x + 50, 1080 - click.y + 620 / 6f), menu.position);
            ClickOutsideMenus();
        }
    }

    [Fact]
    public void DroppedFilesAndFolders_GoToTheCollectionOrTheQueue()
    {
        string existing = NewFile("m/a.kfn");
        NewFile("drop/b.mp3");
        NewFile("drop/sub/c.lrc");
        string note = NewFile("notes.txt");
        LoadScene(("a", existing, null));
        Host.RunFrames(15);

        // Dropped at x 300, on the collection side. The known track is not added again, the folder
        // is walked into its subfolder, and notes.txt is ignored.
        Host.DropFiles(new List<string> { existing, DataDir + "/drop", note }, new Vector2(300, 500));
        Until(() => CollectionList.itemsSource.Count == 3, "the dropped tracks are added");
        Assert.Equal(new[] { "a", "b.mp3", "c.lrc" }, Shown(CollectionList).OrderBy(n => n));
        // The table must hold three paths, with the track that was already listed stored only
        // once.
        Until(() => StoredPaths("Tracks").Length == 3, "the table holds each path once");

        // Dropped at x 1500 with y flipped, on the queue side. Only the known track is queued, and
        // the text file is ignored.
        Host.DropFiles(new List<string> { existing, note }, new Vector2(1500, 1080 - 500));
        Host.Frame();
        Assert.Equal(new[] { "a" }, Queue);
    }

    [Fact]
    public void DroppingTheSameTracksAgain_KeepsEachOnce()
    {
        for (int i = 0; i < 5; i++) NewFile($"drop/{i}.kfn");
        LoadScene();
        Host.RunFrames(15);
        Host.DropFiles(new List<string> { DataDir + "/drop" }, new Vector2(300, 500));
        Until(() => CollectionList.itemsSource.Count == 5 && StoredPaths("Tracks").Length == 5, "the dropped tracks are added");

        // The status is cleared so that the wait below can only succeed on a fresh reload message.
        Scene.StatusText.text = "";
        // The folder and one of its files are dropped again. No duplicates may appear in the list
        // or the table, and no error may be logged.
        Host.DropFiles(new List<string> { DataDir + "/drop", DataDir + "/drop/0.kfn" }, new Vector2(300, 500));
        Until(() => Scene.StatusText.text == "Collection loaded: 5", "the list is reloaded");
        Assert.Equal(5, CollectionList.itemsSource.Count);
        Assert.Equal(5, StoredPaths("Tracks").Length);
        Assert.DoesNotContain(Host.Logs, l => l.StartsWith("Error"));
    }

    [Fact]
    public void UiElementsUnderAPoint_AreFrontMostFirst()
    {
        LoadScene();
        var dialog = Controller.InitDialog("information", "title", "text");
        var ok = dialog.okButton.gameObject;
        // Hits are expected front-most first: the OK button comes before the dialog that contains
        // it.
        var hits = CollectionController.GetUIElementsUnderPosition(ok.transform.position);
        Assert.Equal(new[] { ok, dialog.gameObject }, hits.Take(2));
    }
}
