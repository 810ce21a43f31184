/*
 * Tests favoriting. Alt with a left click marks an item and Alt with a right click marks a slot.
 * The tests then check that the marks are drawn as coloured frames, saved to a per-player text
 * file, imported from a Quick Stack Store data file, and respected by dropping, pickups,
 * restocking, quick stacking, sorting and Ctrl moves. Most tests drive a fresh Game through
 * newline-separated commands and then read its inventory or printed output. One test starts the
 * host process twice in the same folder to check what survives a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace Stackify.Tests;

public class FavoriteTests
{
    /// <summary>
    /// Resolves a file in the config folder under the shared Game.Folder, which Game's static
    /// constructor creates.
    /// </summary>
    private static string Config(string file) => Path.Combine(Game.Folder, "BepInEx", "config", file);

    /// <summary>
    /// The favorites file name is keyed by the player's ID.
    /// </summary>
    private static string FavoritesFile(Game game) => Config($"SelroDor_favorites_{game.World.Player.GetPlayerID()}.txt");

    [Fact]
    public void FavoriteKeyClicksToggleItemsAndSlotsWithFramesTooltipAndHeldFrame()
    {
        using Game game = new Game();
        // Left Alt with a right click marks slot p:2,3. Right Alt with a left click on the chest's
        // wood marks wood as an item, so the player's wood stack at p:0,3 is framed as well.
        string frames = game.Run("place chest 1 0 0\ngive wood 5 chest\ngive wood 20 player\ngive arrows 10 player\nopen chest\n" +
            "key LeftAlt down\nclick p:2,3 right\nkey LeftAlt up\nkey RightAlt down\nclick c:0,1 left\nkey RightAlt up\nframes");
        // The item mark frames every wood stack in both inventories. The slot mark frames the slot
        // itself, whatever it holds.
        Assert.Equal("p:0,3 ItemFrame#BA7E4E\np:2,3 SlotFrame#D2AB8C\nc:0,1 ItemFrame#BA7E4E\n", frames);
        // The file holds one line per mark: "slot x y" for a slot and "item <name>" for an item.
        Assert.Equal("slot 2 3\nitem $item_wood\n", File.ReadAllText(FavoritesFile(game)));
        // Each toggle plays a click, so the two marking clicks leave the sound log ending in two
        // clicks.
        Assert.EndsWith("click\nclick\n", game.Run("sounds"));

        // The favorite line shows on the marked wood's hover tooltip but not on the unmarked
        // neighbour at p:1,3.
        Assert.Contains("Favorited: won't be quick stacked", game.Run("tooltip p:0,3"));
        Assert.DoesNotContain("Favorited", game.Run("tooltip p:1,3"));
        ItemDrop.ItemData wood = game.World.Player.GetInventory().GetItemAt(0, 3);
        // Calling GetTooltip directly on the same wood gives no favorite line; only the tooltip
        // printed by the tooltip command carries it.
        Assert.DoesNotContain("Favorited", ItemDrop.ItemData.GetTooltip(wood, 1, true, 0f));

        // Colours are set as eight hex digits, but frames print only the first six. For example,
        // FF0000FF is printed as FF0000.
        frames = game.Run("set 04 - Favoriting/Favorite item frame color = FF0000FF\nset 04 - Favoriting/Favorite slot frame color = 00FF00FF\nframes");
        Assert.Equal("p:0,3 ItemFrame#FF0000\np:2,3 SlotFrame#00FF00\nc:0,1 ItemFrame#FF0000\n", frames);
        // A favorited stack picked up with the cursor keeps its item frame while held.
        Assert.Contains("held ItemFrame#FF0000", game.Run("click p:0,3\nframes"));
        // The waits keep the clicks apart so they are not read as a double-click, which would
        // gather stacks. Putting the wood down at p:1,3 ends the held frame.
        Assert.DoesNotContain("held", game.Run("wait 1\nclick p:0,3\nwait 1\nclick p:1,3\nframes"));

        // Marking the same item and slot again toggles both marks off. No frames remain, and the
        // file is left empty rather than removed.
        frames = game.Run("wait 1\nclick p:1,3\nkey LeftAlt down\nclick p:0,3 left\nclick p:2,3 right\nkey LeftAlt up\nframes");
        Assert.Equal("", frames);
        Assert.Equal("", File.ReadAllText(FavoritesFile(game)));
    }

    [Fact]
    public void FavoritesAreSavedAndReadBackOnTheNextStart()
    {
        // Each NewFolder call gives a fresh game folder, so nothing from other tests is read on
        // start.
        string folder = Game.NewFolder();
        Game.Start(folder, "give wood 5 player\nopen\nkey LeftAlt down\nclick p:0,3 left\nclick p:3,3 right\n");
        // The host's player ID is 1, so the file is SelroDor_favorites_1.txt.
        Assert.Equal("slot 3 3\nitem $item_wood\n", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", "SelroDor_favorites_1.txt")));
        // The second start reuses the folder and reads the saved file back, so both frames return.
        string output = Game.Start(folder, "give wood 5 player\nopen\nframes\n");
        Assert.Contains("p:0,3 ItemFrame#BA7E4E\np:3,3 SlotFrame#D2AB8C\n", output);
    }

    [Fact]
    public void QuickStackStoreFavoritesAreTakenOverAndOtherTypesRefused()
    {
        using Game game = new Game();
        // The Quick Stack Store file holds two BinaryFormatter objects in order: a list of (x, y)
        // slot tuples, then a list of item names.
        string dat = Config($"QuickStackStore_player_{game.World.Player.GetPlayerID()}.dat");
        using (FileStream s = File.Create(dat))
        {
            BinaryFormatter f = new BinaryFormatter();
            f.Serialize(s, new List<Tuple<int, int>> { Tuple.Create(4, 2) });
            f.Serialize(s, new List<string> { "$item_wood" });
        }
        // The imported slot (4,2) and the wood item are framed at once and written to the
        // plug-in's own favorites file.
        Assert.Matches("^p:4,2 SlotFrame#\\w+\np:0,3 ItemFrame#\\w+\n$", game.Run("give wood 5 player\nopen\nframes"));
        Assert.Equal("slot 4 2\nitem $item_wood\n", File.ReadAllText(FavoritesFile(game)));

        using Game other = new Game();
        using (FileStream s = File.Create(Config($"QuickStackStore_player_{other.World.Player.GetPlayerID()}.dat")))
        {
            // Here the first object is a List<int> instead of tuples. The whole import is refused:
            // no frames, a warning logged, and no favorites file, so the name list after it is not
            // taken either.
            new BinaryFormatter().Serialize(s, new List<int> { 4, 2 });
            new BinaryFormatter().Serialize(s, new List<string> { "$item_wood" });
        }
        Assert.Equal("", other.Run("give wood 5 player\nopen\nframes"));
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("[Warning") && l.Contains("Couldn't read Quick Stack Store favorites"));
        Assert.False(File.Exists(FavoritesFile(other)));
    }

    [Fact]
    public void FavoritedItemsAndSlotsCannotBeDropped()
    {
        using Game game = new Game();
        // Dropping the marked wood and the stone in the marked slot p:1,3 fails. Only the unmarked
        // arrows leave, and dropped lists them.
        string output = game.Run("give wood 5 player\ngive stone 5 player\ngive arrows 5 player\nopen\n" +
            "key LeftAlt down\nclick p:0,3 left\nclick p:1,3 right\nkey LeftAlt up\ndrop 0 3\ndrop 1 3\ndrop 2 3\ndropped");
        Assert.Equal("not dropped\nnot dropped\ndropped\n$item_arrows x5\n", output);
    }

    [Fact]
    public void PickupsLeaveFavoritedSlotsFreeExceptForFavoritedItemsOrWhenNothingElseIsFree()
    {
        using Game game = new Game();
        // Wood is item-marked, and slots p:1,3 and p:3,3 are marked.
        game.Run("give wood 50 player\nopen\nkey LeftAlt down\nclick p:0,3 left\nclick p:1,3 right\nclick p:3,3 right\nkey LeftAlt up\n" +
            "pickup resin 3\npickup wood 5");
        Inventory inv = game.World.Player.GetInventory();
        // Resin skips the marked slot p:1,3 and lands in p:2,3.
        Assert.Equal("$item_resin", inv.GetItemAt(2, 3).m_shared.m_name);
        // Wood, being a favorited item, may go into the marked slot p:1,3.
        Assert.Equal("$item_wood", inv.GetItemAt(1, 3).m_shared.m_name);

        // Every free cell of the 8x4 grid except p:3,3 is filled with hammers, so the marked slot
        // is the only room left.
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 8; x++)
                if (inv.GetItemAt(x, y) == null && (x, y) != (3, 3)) game.Run($"give hammer 1 player {x} {y}");
        game.Run("pickup stone 3");
        // With no other room, the stone is placed in the marked slot rather than refused.
        Assert.Equal("$item_stone", inv.GetItemAt(3, 3).m_shared.m_name);
    }

    [Fact]
    public void RestockQuickStackSortAndCtrlMovesLeaveFavoritesAlone()
    {
        using Game game = new Game();
        // Marks are set on the wood and arrows items and on slots p:6,1 and p:0,3. With Only
        // favorites on, Shift+click restocks only favorited items. Arrows go from 10 to 60, while
        // bolts stay at 10.
        game.Run("place chest 1 0 0\ngive wood 5 chest\ngive stone 5 chest\ngive resin 5 chest\ngive arrows 50 chest\ngive bolts 50 chest\n" +
            "give wood 10 player 5 2\ngive stone 5 player 6 1\ngive resin 5 player 7 3\ngive arrows 10 player 1 1\ngive bolts 10 player 2 1\ngive berries 5 player 3 3\n" +
            "open chest\nkey LeftAlt down\nclick p:5,2 left\nclick p:1,1 left\nclick p:6,1 right\nclick p:0,3 right\nkey LeftAlt up\n" +
            "set 02 - Restocking/Only favorites = true\nkey LeftShift down\nclick inv left\nkey LeftShift up\nwait 1");
        Inventory inv = game.World.Player.GetInventory();
        Assert.Equal(60, inv.GetItemAt(1, 1).m_stack);
        Assert.Equal(10, inv.GetItemAt(2, 1).m_stack);

        // A plain click quick stacks. Resin and bolts go to the chest. Wood and arrows (marked
        // items), stone (marked slot) and berries (which the chest lacks) stay.
        game.Run("click inv left\nwait 1");
        Assert.Equal(new[] { "$item_stone", "$item_wood", "$item_berries", "$item_arrows" }.OrderBy(n => n), inv.GetAllItems().Select(i => i.m_shared.m_name).OrderBy(n => n));

        // A middle click sorts. Marked items and slots keep their places. Berries move from p:3,3
        // to p:1,3, passing over the marked empty slot p:0,3.
        game.Run("click inv middle\nwait 1");
        Assert.Equal("$item_wood", inv.GetItemAt(5, 2).m_shared.m_name);
        Assert.Equal("$item_stone", inv.GetItemAt(6, 1).m_shared.m_name);
        Assert.Equal("$item_arrows", inv.GetItemAt(1, 1).m_shared.m_name);
        Assert.Equal("$item_berries", inv.GetItemAt(1, 3).m_shared.m_name);

        // A Ctrl-drag over p:5,2, p:6,1 and p:1,3 moves only the unmarked berries to the chest.
        game.Run("key LeftControl down\ndown p:5,2\nenter p:6,1\nenter p:1,3\nup p:1,3\nleave\nkey LeftControl up");
        Assert.Equal(new[] { "$item_arrows", "$item_stone", "$item_wood" }, inv.GetAllItems().Select(i => i.m_shared.m_name).OrderBy(n => n));
    }
}
