/*
 * Tests the mouse and key gestures on the inventory screen. These are double-click gathering, Ctrl
 * moves, right-button placing and splitting, number keys, scrolling, and holding the right button.
 * Each test opens a chest beside the player, runs a script, then reads single cells through At.
 */
using Host;
using Xunit;

namespace Stackify.Tests;

/// <summary>The mouse gestures on the inventory screen, opened beside a container.</summary>
public class MouseTests
{
    /// <summary>
    /// Returns one cell's text from the named grid. An empty cell is "." and a filled one is the
    /// name plus count, such as woodx50.
    /// </summary>
    private static string At(Game game, string inventory, int x, int y) => Session.Cell(game.Session.Inv(inventory), x, y);

    [Fact]
    public void DoubleClickGathersMatchingItemsFromBothInventoriesUpToAFullStack()
    {
        using Game game = new Game();
        // Double-clicking p:0,1 gathers wood up to a full stack of 50: 30 already held, 15 from
        // p:3,2, then 5 of the chest's 10. The last click puts the 50 down at p:5,3, and the stone
        // is untouched.
        game.Run("place chest 1 0 0\ngive wood 30 player 0 1\ngive wood 15 player 3 2\ngive wood 10 chest 2 0\ngive stone 4 chest 0 0\nopen chest\n"
            + "click p:0,1 left\nclick p:0,1 left\nclick p:5,3 left");
        Assert.Equal("woodx50", At(game, "player", 5, 3));
        Assert.Equal(".", At(game, "player", 3, 2));
        Assert.Equal("woodx5", At(game, "chest", 2, 0));
        Assert.Equal("stonex4", At(game, "chest", 0, 0));

        // Two clicks 0.4 s apart pick the stack up and put it back: nothing is gathered.
        game.Run("give wood 5 player 0 0\nclick p:0,0 left\nwait 0.4\nclick p:0,0 left");
        // The stack is just put back, so both cells are unchanged.
        Assert.Equal("woodx5", At(game, "player", 0, 0));
        Assert.Equal("woodx50", At(game, "player", 5, 3));
    }

    [Fact]
    public void CtrlClickAndCtrlDragMoveItemsToTheOtherInventoryExceptFavorites()
    {
        using Game game = new Game();
        // Stone is item-marked and slot p:2,1 is marked. A Ctrl-click sends the wood to the chest.
        // The Ctrl-drag passes the marked stone and slot, then berries and the chest's mead, so
        // only the unmarked cells move, each to the other side.
        game.Run("place chest 1 0 0\ngive wood 10 player 0 1\ngive stone 7 player 1 1\ngive resin 5 player 2 1\ngive berries 5 player 3 1\ngive mead 2 chest 4 1\nopen chest\n"
            + "key LeftAlt down\nclick p:1,1 left\nclick p:2,1 right\nkey LeftAlt up\n" // stone favorited, slot 2,1 favorited
            + "key LeftControl down\nclick p:0,1 left\n"
            + "down p:1,1 left\nenter p:2,1\nenter p:3,1\nenter c:4,1\nup c:4,1 left\nkey LeftControl up");
        string player = game.Show("player"), chest = game.Show("chest");
        Assert.Contains("woodx10", chest);
        Assert.Contains("berriesx5", chest);
        Assert.Equal("stonex7", At(game, "player", 1, 1));
        Assert.Equal("resinx5", At(game, "player", 2, 1));
        Assert.Contains("meadx2", player);
        Assert.DoesNotContain("mead", chest);
        Assert.DoesNotContain("wood", player);
    }

    [Fact]
    public void WithAStackHeldRightClickPlacesOneShiftRightClickHalfAndRightDragOnePerNewSlot()
    {
        using Game game = new Game();
        // Trace from 6 held wood: one right click leaves 1 at p:1,1, with 5 held. Shift+right
        // click places half of 5, rounded down, so 2 go to p:2,1 and 3 are held. The right-drag
        // places one per newly entered slot, and p:3,1 counts once though entered twice. That
        // fills p:3,1 to p:5,1 and leaves nothing for p:6,1 or the final click.
        game.Run("place chest 1 0 0\ngive wood 6 player 0 1\nopen chest\nclick p:0,1 left\n"
            + "click p:1,1 right\nkey LeftShift down\nclick p:2,1 right\nkey LeftShift up\n" // 1, then half of 5
            + "down p:3,1 right\nenter p:3,1\nenter p:4,1\nenter p:5,1\nenter p:6,1\nup p:6,1 right\n"
            + "click p:7,1 left");
        string[] row = { ".", "woodx1", "woodx2", "woodx1", "woodx1", "woodx1", ".", "." };
        for (int x = 0; x < 8; x++) Assert.Equal(row[x], At(game, "player", x, 1));

        // A single item right-clicked onto an empty slot stays there and is no longer held.
        game.Run("give wood 1 player 0 2\nclick p:0,2 left\nclick p:1,2 right\nclick p:2,2 left");
        Assert.Equal("woodx1", At(game, "player", 1, 2));
        Assert.Equal(".", At(game, "player", 2, 2));
    }

    [Fact]
    public void ShiftRightClickOnAnIdleStackPicksUpHalfRoundedUpAndThatPressPlacesNothing()
    {
        using Game game = new Game();
        // Shift+right press on a stack of 5 picks up 3 (half rounded up) and leaves 2. Releasing
        // over p:1,1 places nothing, and the left click puts the 3 at p:2,1.
        game.Run("place chest 1 0 0\ngive wood 5 player 0 1\nopen chest\n"
            + "key LeftShift down\ndown p:0,1 right\nenter p:1,1\nkey LeftShift up\nup p:1,1 right\nclick p:2,1 left");
        Assert.Equal("woodx2", At(game, "player", 0, 1));
        Assert.Equal(".", At(game, "player", 1, 1));
        Assert.Equal("woodx3", At(game, "player", 2, 1));
    }

    [Fact]
    public void NumberKeyOverASlotSendsItsItemToThatHotbarSlotSwappingWithWhatIsThere()
    {
        using Game game = new Game();
        // Number 3 over p:0,1 sends the wood to hotbar slot (2,0) and the axe back to p:0,1.
        // Number 1 over the chest's stone moves it into (0,0).
        game.Run("place chest 1 0 0\ngive wood 5 player 0 1\ngive axe 1 player 2 0\ngive stone 4 chest 0 0\nopen chest\n"
            + "enter p:0,1\nnumber 3\nenter c:0,0\nnumber 1");
        Assert.Equal("woodx5", At(game, "player", 2, 0));
        Assert.Equal("axex1", At(game, "player", 0, 1));
        Assert.Equal("stonex4", At(game, "player", 0, 0));
        Assert.Equal(".", At(game, "chest", 0, 0));
    }

    [Fact]
    public void ScrollDownSendsOneScrollUpPullsOneBackCtrlScrollDownDropsOne()
    {
        using Game game = new Game();
        // Scrolling down sends one item to the chest's matching stack: 5 becomes 4 and 3 becomes
        // 4. Two scrolls up pull two back, giving 6 and 2. Ctrl with a scroll down drops one, so 6
        // becomes 5.
        game.Run("place chest 1 0 0\ngive wood 5 player 0 1\ngive wood 3 chest 1 0\nopen chest\nscroll p:0,1 -1");
        Assert.Equal("woodx4", At(game, "player", 0, 1));
        Assert.Equal("woodx4", At(game, "chest", 1, 0));
        game.Run("scroll p:0,1 1\nscroll p:0,1 1");
        Assert.Equal("woodx6", At(game, "player", 0, 1));
        Assert.Equal("woodx2", At(game, "chest", 1, 0));
        Assert.Equal("$item_wood x1\n", game.Run("key LeftControl down\nscroll p:0,1 -1\nkey LeftControl up\ndropped"));
        Assert.Equal("woodx5", At(game, "player", 0, 1));
    }

    [Fact]
    public void HoldingTheRightButtonDoesNotCancelAHeldStack()
    {
        using Game game = new Game();
        // Holding the right button for 0.2 s while carrying wood neither drops nor returns it, so
        // the next click still places all 5.
        game.Run("place chest 1 0 0\ngive wood 5 player 0 1\nopen chest\nclick p:0,1 left\n"
            + "down player right\nwait 0.2\nup player right\nclick p:3,2 left");
        Assert.Equal("woodx5", At(game, "player", 3, 2));
        Assert.Equal(".", At(game, "player", 0, 1));
    }
}
