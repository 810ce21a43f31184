/*
 * Checks that loading the plug-in writes a config file with all six sections and logs a load line.
 */
using System.IO;
using Host;
using Xunit;

namespace Stackify.Tests;

public class LoadTests
{
    [Fact]
    public void LoaderCreatesThePluginWhichBindsEverySectionAndLogsItsLoad()
    {
        using Game game = new Game();
        // The plug-in writes this file under the shared folder when it loads.
        string cfg = File.ReadAllText(Path.Combine(Game.Folder, "BepInEx", "config", "fenlaren.valheim.stackify.cfg"));
        foreach (string section in new[] { "00 - Controls", "01 - Quick Stacking", "02 - Restocking", "03 - Nearby Containers", "04 - Favoriting", "05 - Sorting" })
            Assert.Contains("[" + section + "]", cfg);
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.EndsWith("Wire's Stackify 0.1.8 loaded."));
    }
}
