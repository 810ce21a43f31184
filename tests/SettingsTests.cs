/*
 * Checks how the host rewrites its settings file on start and how settings changed at run time
 * reach the screen. StartWith writes the given text as the settings file in a new game folder,
 * starts the host and returns the file as rewritten. The first two tests compare whole lines of
 * that text. The last test drives a running Game with set commands and reads its frames and
 * tooltips.
 */
using System.IO;
using Xunit;

namespace Stackify.Tests;

/// <summary>Settings carried over from older files on load, and changed while running.</summary>
public class SettingsTests
{
    /// <summary>
    /// The old controls section up to the value of Shift + middle click, which each test completes,
    /// either with the old default or with Sort.
    /// </summary>
    private const string OldControls = "[00 - Controls]\nLeft click = Sort\nRight click = QuickStack\nMiddle click = Restock\n" +
        "Shift + left click = QuickStackAndRestock\nShift + right click = QuickStackAndRestock\nShift + middle click = ";

    // Starts the host on a fresh game folder whose settings file holds the text; returns the file after.
    private static string StartWith(string cfg, out string folder, out string file)
    {
        folder = Game.NewFolder();
        // The file goes under BepInEx/config in the new folder, and its directory is created first
        // because the folder starts empty.
        file = Path.Combine(folder, "BepInEx", "config", "fenlaren.valheim.stackify.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, cfg);
        Game.Start(folder, "");
        return File.ReadAllText(file);
    }

    [Fact]
    public void OldDefaultsTakeTheNewOnesAndOldNearbyNamesAreCarriedOverOnce()
    {
        // Every control holds its old default, so each one takes the new default. The nearby
        // chests section and its keys take their new names, and the old default frame colour
        // becomes the new one.
        string cfg = StartWith(OldControls + "QuickStackAndRestock\n[03 - Nearby Chests]\nNearby chests in multiplayer = true\n" +
            "Containers without a chest = false\nChests not built by players = true\nQuiet chests = false\n" +
            "[04 - Favoriting]\nFavorite slot frame color = 925B3DFF\n", out string folder, out string file);
        // Each line is wrapped in line breaks so that only a whole line matches.
        foreach (string line in new[] { "Left click = QuickStack", "Right click = None", "Middle click = Sort", "Shift + left click = Restock",
                     "Shift + right click = Everything", "Shift + middle click = SortByWeight", "Nearby containers in multiplayer = true",
                     "Carts, ships and other containers = false", "Containers not built by players = true", "Quiet containers = false",
                     "Favorite slot frame color = D2AB8CFF" })
            Assert.Contains("\n" + line + "\n", cfg);
        Assert.DoesNotContain("Nearby Chests", cfg);

        // A later change is not overwritten on the next start.
        File.WriteAllText(file, cfg.Replace("Quiet containers = false", "Quiet containers = true"));
        // The second start keeps the edited value instead of redoing the carry-over.
        Game.Start(folder, "");
        Assert.Contains("\nQuiet containers = true\n", File.ReadAllText(file));
    }

    [Fact]
    public void ControlsWithOneChangedAndAnotherColourStayAsSaved()
    {
        // Shift + middle click holds Sort instead of its old default, so every control is kept as
        // saved, and a colour other than the old default stays too.
        string cfg = StartWith(OldControls + "Sort\n[04 - Favoriting]\nFavorite slot frame color = FF0000FF\n", out _, out _);
        // [1..] skips the section header so that each key line is checked.
        foreach (string line in (OldControls + "Sort").Split('\n')[1..])
            Assert.Contains("\n" + line + "\n", cfg);
        Assert.Contains("\nFavorite slot frame color = FF0000FF\n", cfg);
    }

    [Fact]
    public void ChangedSettingsRedrawTheFavoriteFramesAndRebuildBothPouchTips()
    {
        using Game game = new Game();
        game.Run("give wood 10 player 0 1\nopen\nkey LeftAlt\nclick p:0,1 left\nclick p:1,1 right\nkey LeftAlt up\n" +
                 "set 04 - Favoriting/Favorite item frame color = FF0000FF\nset 04 - Favoriting/Favorite slot frame color = 00FF00FF");
        // Alt with a left click marks the item at 0,1 and Alt with a right click marks the slot
        // 1,1; each frame takes the colour just set.
        Assert.Equal("p:0,1 ItemFrame#FF0000\np:1,1 SlotFrame#00FF00\n", game.Run("frames"));

        // Binding left click to Sort rebuilds both tips, which then join it with middle click, the
        // other sort binding.
        game.Run("set 00 - Controls/Left click = Sort");
        foreach (string pouch in new[] { "inv", "chest" })
            Assert.Contains("\n<color=orange>Left click or Middle click</color>: sort by type\n", game.Run("tooltip " + pouch));
    }
}
