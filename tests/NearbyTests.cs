/*
 * Tests nearby containers. Quick stacking and restocking reach the open container first and then
 * others within range. Containers are filtered by multiplayer state, kind, ownership, lock, ward,
 * build and busy state. A used container is claimed and then released. A sort on a container owned
 * by another peer is sent to that owner as a request. The last three tests start the host process
 * with options and check only the printed output.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Stackify.Tests;

/// <summary>Nearby containers, sorting another peer's container, other plug-ins.</summary>
public class NearbyTests
{
    /// <summary>
    /// Setting key shared by the multiplayer tests.
    /// </summary>
    private const string Multi = "03 - Nearby Containers/Nearby containers in multiplayer";

    // Stacks of 49 wood in the player's main rows, one a slot from (0,1) on.
    private static string Wood(int stacks) =>
        string.Concat(Enumerable.Range(0, stacks).Select(i => $"give wood 49 player {i % 8} {1 + i / 8}\n"));

    // Places one-slot containers holding one wood each; a quick stack fills a reached one to 50.
    private static string Place(params string[] lines) =>
        string.Concat(lines.Select(l => $"place {l} size=1x1\ngive wood 1 {l.Split(' ')[0]}\n"));

    // A grid as one line: its slots, row by row, one space apart.
    private static string Held(Game game, string name) => Line(game.Show(name));
    /// <summary>
    /// Splits on spaces and newlines and drops empty entries, so padding vanishes while "." cells
    /// stay as tokens.
    /// </summary>
    private static string Line(string grid) => string.Join(" ", grid.Split(new[] { ' ', '\n' }, System.StringSplitOptions.RemoveEmptyEntries));

    [Fact]
    public void QuickStackFillsTheOpenContainerThenOnlyThoseStrictlyWithinRange()
    {
        using Game game = new Game();
        // Three stacks of 49: the opened container at 12 m still takes one, and "near" at 9.9
        // takes one. "Far" at exactly 10 is left, so the range check is strict. That leaves one
        // stack with the player.
        game.Run(Place("open 12 0 0", "near 9.9 0 0", "far 10 0 0") + Wood(3) + "open open\nclick inv left");
        Assert.Equal("woodx50", Held(game, "open"));
        Assert.Equal("woodx50", Held(game, "near"));
        Assert.Equal("woodx1", Held(game, "far"));
        Assert.Single(game.World.Player.GetInventory().GetAllItems());
    }

    [Fact]
    public void RestockDrainsTheOpenContainerFirstAndRangeZeroKeepsToIt()
    {
        using Game game = new Game();
        // Restock pulls arrows up to 100: all 30 from the opened container first, then 60 of
        // near's 95, leaving 35.
        game.Run("place open 5 0 0\nplace near 2 0 0\ngive arrows 30 open\ngive arrows 95 near\ngive arrows 10 player 0 1\n" +
                 "open open\nkey LeftShift\nclick inv left");
        Assert.DoesNotContain("arrows", game.Show("open"));
        Assert.Contains("arrowsx35", game.Show("near"));
        Assert.Contains("arrowsx100", game.Show("player"));

        // With range 0, only the opened container restocks: mead becomes 2+5=7, and the berries in
        // near are not touched.
        game.Run("set 02 - Restocking/Range = 0\ngive mead 5 open\ngive berries 40 near\ngive mead 2 player 1 1\n" +
                 "give berries 10 player 2 1\nclick inv left");
        Assert.Contains("meadx7", game.Show("player"));
        Assert.Contains("berriesx10", game.Show("player"));
        Assert.Contains("berriesx40", game.Show("near"));
    }

    [Fact]
    public void OutsideSinglePlayerNearbyContainersNeedTheSettingAndSkipShipsAndBusyOnes()
    {
        using Game game = new Game();
        // With one peer the game is not single player, so nearby containers are skipped until the
        // setting is on.
        game.Run(Place("a 3 0 0", "ship 4 0 0 ship", "busy 5 0 0 busy", "cart 6 0 0 cart busy") + Wood(7) + "open\npeers 1\nclick inv left");
        Assert.Equal("woodx1", Held(game, "a"));

        game.Run($"set {Multi} = true\nclick inv left");
        Assert.Equal("woodx50", Held(game, "a"));
        // Even then, ships, busy containers and carts are left out in multiplayer.
        foreach (string skipped in new[] { "ship", "busy", "cart" })
            Assert.Equal("woodx1", Held(game, skipped));

        // A public server with no one joined is no single player either.
        game.Run(Place("b 3 1 0") + $"set {Multi} = false\npeers 0\nserver public\nclick inv left");
        Assert.Equal("woodx1", Held(game, "b"));
        // Server with no argument clears public mode, so the nearby container is reached again.
        game.Run("server\nclick inv left");
        Assert.Equal("woodx50", Held(game, "b"));
    }

    [Fact]
    public void NearbyContainersLeaveOutOthersOwnLockedWardedBusyAndBySettingUnbuiltAndNonPieces()
    {
        using Game game = new Game();
        // The ward guards its own container only: the others stand more than its 10 m away.
        game.Run(Place("ward -8 0 0 warded", "mine 3 0 0", "other 3 1 0 player", "locked 3 2 0 locked", "unbuilt 3 3 0 unbuilt",
                       "cart 4 0 0 cart", "ship 4 1 0 ship", "drawer 4 2 0 drawer", "busy 4 3 0 busy") + Wood(9) + "open\nclick inv left");
        // By default, carts, ships and other container kinds are used along with the player's own
        // pieces.
        foreach (string used in new[] { "mine", "cart", "ship", "drawer" })
            Assert.Equal("woodx50", Held(game, used));
        foreach (string left in new[] { "ward", "other", "locked", "unbuilt", "busy" })
            Assert.Equal("woodx1", Held(game, left));

        // Turning on unbuilt containers and off the other kinds brings "unbuilt" and drawer2 in
        // and leaves cart2 out.
        game.Run(Place("cart2 5 0 0 cart", "drawer2 5 1 0 drawer") + "set 03 - Nearby Containers/Containers not built by players = true\n" +
                 "set 03 - Nearby Containers/Carts, ships and other containers = false\nclick inv left");
        Assert.Equal("woodx50", Held(game, "unbuilt"));
        Assert.Equal("woodx50", Held(game, "drawer2"));
        Assert.Equal("woodx1", Held(game, "cart2"));
    }

    [Fact]
    public void EachUsedContainerIsClaimedQuietlyOrVisiblySentAtOnceAndReleasedAfter()
    {
        using Game game = new Game();
        // In multiplayer a container left busy would not be reached again.
        game.Run($"peers 1\nset {Multi} = true\nplace box 3 0 0 size=3x1\ngive wood 1 box\nopen\nsounds\n" + Wood(1) + "click inv left");
        // A quiet claim plays only the rustle, with two zdo lines reported as sent.
        Assert.Equal("rustle\n", game.Run("sounds"));
        Assert.Equal(2, game.Run("sent").Split('\n').Count(l => l.StartsWith("zdo")));

        game.Run("wait 1\nsounds\nset 03 - Nearby Containers/Quiet containers = false\n" + Wood(1) + "click inv left");
        // With quiet containers off, the container's open sound also plays, and four zdo lines are
        // reported.
        Assert.Equal("rustle\nchest_open\n", game.Run("sounds"));
        Assert.Equal(4, game.Run("sent").Split('\n').Count(l => l.StartsWith("zdo")));

        game.Run("wait 1\nset 03 - Nearby Containers/Quiet containers = true\n" + Wood(1) + "click inv left");
        // The box took 49 each time: 1+49+49+49 = 148, split as 50, 50 and 48. That shows it was
        // released between runs.
        Assert.Equal("woodx50 woodx50 woodx48", Held(game, "box"));
    }

    [Fact]
    public void SortingAContainerOwnedByAnotherPeerAsksItsOwnerAndOnlyPlaysTheSound()
    {
        using Game game = new Game();
        // Middle-clicking a chest owned by peer 100 sends one sort request to that peer. The chest
        // is not rearranged locally, though the sounds still play.
        game.Run("place chest 3 0 0 owner=100\ngive wood 5 chest 0 1\ngive resin 5 chest 3 1\nopen chest\nsounds\nclick chest middle\nwait 1");
        Assert.Equal(". . . . . woodx5 . . resinx5 .", Held(game, "chest"));
        Assert.Equal("rpc WireStackify_RequestSort3(0) to 100\n", game.Run("sent"));
        Assert.Equal("rustle\nmoveitem\n", game.Run("sounds"));
    }

    [Fact]
    public void TheOwnerSortsItsContainerOnAPeersRequestAndIgnoresItForOneItDoesNotOwn()
    {
        using Game game = new Game();
        // A request arriving from peer 100 sorts "mine", which this peer owns, and leaves
        // "theirs", owned by 100, as it was.
        game.Run("place mine 3 0 0\ngive wood 5 mine 0 1\ngive resin 5 mine 3 1\nplace theirs 4 0 0 owner=100\ngive wood 5 theirs 0 1\n" +
                 "give resin 5 theirs 3 1\nrpc mine 100 WireStackify_RequestSort3 0\nrpc theirs 100 WireStackify_RequestSort3 0");
        Assert.Equal(". . . . . resinx5 woodx5 . . .", Held(game, "mine"));
        Assert.Equal(". . . . . woodx5 . . resinx5 .", Held(game, "theirs"));
    }

    [Fact]
    public void EverythingSortsOwnedContainersDirectlyAndAsksTheOwnersOfTheRest()
    {
        using Game game = new Game();
        // Shift+right click quick stacks and sorts every container. Wood and stone each reach 11,
        // "mine" is sorted here, and the chest's sort is asked of peer 100.
        game.Run("place chest 3 0 0 owner=100\ngive stone 1 chest 0 1\ngive resin 1 chest 3 1\nplace mine 4 0 0\ngive wood 1 mine 0 1\n" +
                 "give resin 1 mine 3 1\ngive wood 10 player 0 1\ngive stone 10 player 1 1\nopen chest\nkey LeftShift\nclick inv right");
        Assert.Equal(". . . . . resinx1 woodx11 . . .", Held(game, "mine"));
        Assert.Equal(". . . . . stonex11 . . resinx1 .", Held(game, "chest"));
        Assert.Contains("rpc WireStackify_RequestSort3(0) to 100\n", game.Run("sent"));
    }

    [Fact]
    public void WithEquipmentAndQuickSlotsOnlyTheFirstFourRowsCount()
    {
        // Run with --eaqs, where quick stack and sort touch only the first four rows. So woodx10
        // at (0,4) and stonex5 at (7,5) stay, and the wood from (0,1) goes to the chest.
        string output = Game.Start(Game.NewFolder(),
            "place chest 3 0 0\ngive wood 1 chest\ngive wood 10 player 0 1\ngive wood 10 player 0 4\ngive resin 5 player 7 3\n" +
            "give stone 5 player 7 5\nopen chest\npouches\nclick inv middle\nclick inv left\n" +
            // A pickup kept off the favorited slot (0,5) looks for another in the first four rows.
            "key LeftAlt\nclick p:0,5 right\nkey LeftAlt up\npickup berries 5\nshow player", "--eaqs");
        Assert.Contains("> pouches\nNorveRoInventory sprite=NorveRo_pouch_closed count=2", output);
        // The 24 empty cells are rows 0 to 2. Resin is sorted to (0,3), and the berries avoid the
        // marked slot (0,5) and land at (1,3).
        Assert.EndsWith(string.Concat(Enumerable.Repeat(". ", 24)) + "resinx5 berriesx5 . . . . . . woodx10 . . . . . . . . . . . . . . stonex5",
            Line(output.Substring(output.IndexOf("> show player\n") + 14)));
    }

    [Fact]
    public void WithMultiUserChestNearbyContainersAreAllowedInMultiplayerAndNotClaimed()
    {
        // Run with --muc, nearby containers are used in multiplayer, ships and busy ones included.
        // Sent prints nothing, so no claim is made.
        string output = Game.Start(Game.NewFolder(),
            "peers 1\n" + Place("box 3 0 0", "ship 4 0 0 ship", "busy 5 0 0 busy") + Wood(3) + "open\nclick inv left\nshow box\nshow ship\nshow busy\nsent", "--muc");
        Assert.EndsWith("> show box\nwoodx50         \n> show ship\nwoodx50         \n> show busy\nwoodx50         \n> sent\n", output);
    }

    [Fact]
    public void NativeCursorSupportIsHandedBothPouchButtons()
    {
        // Run with --cursor and an empty script, the output ends with both pouch buttons handed to
        // cursor support, inventory first.
        string output = Game.Start(Game.NewFolder(), "", "--cursor");
        Assert.EndsWith("hand cursor: NorveRoInventory\nhand cursor: NorveRoChest\n", output);
    }
}
