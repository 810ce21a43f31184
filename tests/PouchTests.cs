/*
 * Drives a scripted game through text commands to check the pouch buttons on the player's and the
 * container's panels, and the middle click on those panels. Each test gets a fresh Game held in a
 * field, and most begin with Setup. The tests then click, hold keys, wait and change options
 * through Run. They read the results back as text: an inventory's stacks in slot order, the lines
 * of the pouches command, tooltips, ring frames, sounds and GUI transforms. Waits let the timed
 * feedback finish between clicks, so each later click starts from a pouch at rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace Stackify.Tests;

/// <summary>The two pouches and the panels' middle click, as a player uses them.</summary>
public class PouchTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own Game, and
    /// Dispose closes it once that test ends.
    /// </summary>
    private readonly Game game = new Game();

    // The open chest and a box in range hold wood, berries, arrows and stone; a third container is
    // out of range. The player has some of each, wood on the hotbar and resin that no container holds.
    private const string Setup = @"place chest 1 0 0
        place box 5 0 0
        place far 30 0 0
        give wood 5 chest
        give berries 20 chest
        give arrows 10 box
        give stone 3 box
        give stone 9 far
        give wood 20 player 5 2
        give stone 10 player 2 1
        give arrows 40 player 7 3
        give berries 5 player 1 3
        give wood 3 player 1 0
        give resin 7 player 0 2
        open chest";

    /// <summary>
    /// Runs a set command on a "section/name" key and returns its output; the tests see the new
    /// value take effect on the very next click.
    /// </summary>
    private string Set(string key, string value) => game.Run($"set {key} = {value}");

    public void Dispose()
    {
        // The delayed feedback ends before the next test.
        game.Run("wait 1");
        game.Dispose();
    }

    /// <summary>An inventory's stacks in slot order, as "woodx3@1,0".</summary>
    private string Stacks(string inv) => string.Join(" ", game.Session.Inv(inv).GetAllItems()
        .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => $"{i.m_shared.m_name.Substring(6)}x{i.m_stack}@{i.m_gridPos.x},{i.m_gridPos.y}"));

    /// <summary>
    /// Picks the single line of the pouches output that starts with the player's or the container's
    /// pouch name; First throws if no line matches.
    /// </summary>
    private string Pouch(string which) => game.Run("pouches").Split('\n').First(l => l.StartsWith(which == "inv" ? "NorveRoInventory" : "NorveRoChest"));

    /// <summary>
    /// Looks up a GUI transform by its path under the game's GUI root.
    /// </summary>
    private Transform Ui(string path) => game.World.Gui.transform.Find(path);

    [Fact]
    public void PouchButtonsShowTheirCountsAClosedPouchAndATooltipOfBindingsAndContainers()
    {
        // Each count here matches the stacks on that side after Setup: six on the player and two
        // in the chest.
        game.Run(Setup);
        Assert.Equal("NorveRoInventory sprite=NorveRo_pouch_closed count=6 scale=1\nNorveRoChest sprite=NorveRo_pouch_closed count=2 scale=1\n", game.Run("pouches"));
        string tip = game.Run("enter inv\ntooltip inv");
        Assert.StartsWith("Stackify\n<color=orange>Left click</color>: quick stack\n<color=orange>Shift + left click</color>: restock\n", tip);
        Assert.Contains("<color=orange>Click while holding an item</color>: quick stack held item type", tip);
        // The box only: the open chest is in use and the far one is out of range.
        Assert.Contains("Containers in range: <color=orange>1</color>", tip);
        // Once right click is bound to Sort, the container's tip joins it with middle click on one
        // binding line.
        Set("00 - Controls/Right click", "Sort");
        tip = game.Run("enter chest\ntooltip chest");
        Assert.StartsWith("Stackify (Container)\n", tip);
        Assert.Contains("<color=orange>Right click or Middle click</color>: sort by type", tip);
        Assert.Contains("Only works in this container.", tip);
    }

    [Fact]
    public void LeftClickQuickStacksIntoTheOpenAndNearbyContainersThatHoldTheItem()
    {
        // Wood 20 joins the chest's 5 to make 25, berries 5 join its 20 to make 25, arrows 40 join
        // the box's 10 to make 50, and stone 10 joins the box's 3 to make 13. The far container's
        // stone is out of range, and the hotbar wood and the resin stay.
        game.Run(Setup + "\nclick inv left");
        Assert.StartsWith("NorveRoInventory sprite=NorveRo_pouch_open count=2", Pouch("inv"));
        Assert.Equal("woodx3@1,0 resinx7@0,2", Stacks("player"));
        Assert.Equal("woodx25@0,1 berriesx25@1,1", Stacks("chest"));
        Assert.Equal("arrowsx50@0,1 stonex13@1,1", Stacks("box"));
        Assert.Equal("stonex9@0,1", Stacks("far"));
        // The wait lets the first click's feedback finish before the second click.
        game.Run("wait 1");
        // Nothing left to move: the pouch squeezes and nothing changes.
        Assert.Equal("NorveRoInventory sprite=NorveRo_pouch_closed count=2 scale=0.86", game.Run("click inv left\npouches").Split('\n')[0]);
        Assert.Equal("woodx3@1,0 resinx7@0,2", Stacks("player"));
    }

    [Fact]
    public void QuickStackLeavesTheHotbarAndFavoritesAndTakesTrophiesTogetherWhenSet()
    {
        // Alt with a click marks the stone at 2,1 as a favorite; the deer trophy stays because the
        // chest holds only a boar trophy.
        game.Run(Setup + "\ngive trophy_boar 1 chest\ngive trophy_deer 1 player 3 2\nkey LeftAlt\nclick p:2,1\nkey LeftAlt up\nclick inv left");
        Assert.Equal("woodx3@1,0 stonex10@2,1 resinx7@0,2 trophy_deerx1@3,2", Stacks("player"));
        Set("01 - Quick Stacking/Include hotbar", "true");
        Set("01 - Quick Stacking/Trophies together", "true");
        // Now the hotbar wood goes as well, 25 plus 3 making 28, and the deer trophy lands beside
        // the boar one, while the favorite stone still stays.
        game.Run("wait 1\nclick inv left");
        Assert.Equal("stonex10@2,1 resinx7@0,2", Stacks("player"));
        Assert.Equal("woodx28@0,1 berriesx25@1,1 trophy_boarx1@2,1 trophy_deerx1@3,1", Stacks("chest"));
    }

    [Fact]
    public void ShiftLeftClickRestocksAmmoAndConsumablesFromTheOpenAndNearbyContainers()
    {
        // Berries 5 take all 20 from the chest and the arrows at 7,3 take all 10 from the box, so
        // each container keeps only what the player doesn't restock.
        game.Run(Setup + "\ngive arrows 10 player 0 0\nkey LeftShift\nclick inv left\nkey LeftShift up");
        // Wood is a material and the hotbar's arrows stay as they are.
        Assert.Equal("arrowsx10@0,0 woodx3@1,0 stonex10@2,1 resinx7@0,2 woodx20@5,2 berriesx25@1,3 arrowsx50@7,3", Stacks("player"));
        Assert.Equal("woodx5@0,1", Stacks("chest"));
        Assert.Equal("stonex3@1,1", Stacks("box"));
        // Shift is held again for the repeat; with nothing left to restock, the click only
        // squeezes the pouch and the chest keeps its wood.
        game.Run("wait 1\nkey LeftShift");
        Assert.Contains("scale=0.86", game.Run("click inv left\npouches").Split('\n')[0]);
        Assert.Equal("woodx5@0,1", Stacks("chest"));
    }

    [Fact]
    public void RestockKeepsToTheStackLimitsAndTheCarryWeight()
    {
        // Row 1 fills left to right; the stone and resin leave 14.5 of the carry weight free.
        game.Run(@"place chest 1 0 0
            give arrows 100 chest
            give berries 50 chest
            give wood 50 chest
            give mead 10 chest
            give bolts 100 chest
            give arrows 10 player 0 0
            give arrows 40 player 1 1
            give berries 10 player 2 1
            give wood 10 player 3 1
            give mead 2 player 4 1
            give bolts 10 player 5 1
            give stone 50 player 0 2
            give stone 50 player 1 2
            give stone 27 player 2 2
            give resin 5 player 3 2
            open chest");
        Set("02 - Restocking/Stack limit for ammo", "50");
        Set("02 - Restocking/Stack limit", "30");
        // Only the chest is placed, so it is the single source. Only the first six stacks are
        // compared, the hotbar arrows and row 1; the stone and resin are there as weight. The
        // hotbar arrows stay at 10, and wood, a material, stays at 10.
        game.Run("key LeftShift\nclick chest left");
        // Arrows to the ammo limit, berries to the general one, mead to its full stack, then the
        // bolts as far as the weight allows (3.5 left: 17).
        Assert.Equal("arrowsx10@0,0 arrowsx50@1,1 berriesx30@2,1 woodx10@3,1 meadx10@4,1 boltsx27@5,1", string.Join(" ", Stacks("player").Split(' ').Take(6)));
    }

    [Fact]
    public void MiddleClickSortsByTypeAndShiftMiddleByWeightTheInventoryOrTheContainer()
    {
        // Every stack off the hotbar moves into row 3 from column 0, including the resin that no
        // container holds; sorting needs no container.
        game.Run(Setup + "\ngive trophy_deer 1 player 3 2\nclick inv middle");
        // Trophies, materials, consumables, ammo from the bottom row up; the hotbar stays.
        Assert.Equal("woodx3@1,0 trophy_deerx1@0,3 resinx7@1,3 stonex10@2,3 woodx20@3,3 berriesx5@4,3 arrowsx40@5,3", Stacks("player"));
        // Shift turns the same click into the weight sort, giving wood, stone, arrows, resin,
        // trophy, then berries.
        game.Run("key LeftShift\nclick inv middle\nkey LeftShift up");
        Assert.Equal("woodx3@1,0 woodx20@0,3 stonex10@1,3 arrowsx40@2,3 resinx7@3,3 trophy_deerx1@4,3 berriesx5@5,3", Stacks("player"));
        // The axe at 0,0 and the mead at 4,0 are pulled in with the chest's own stacks, which fill
        // from 0,1 with the axe last.
        game.Run("give axe 1 chest 0 0\ngive mead 2 chest 4 0\nclick chest middle");
        Assert.Equal("woodx5@0,1 berriesx20@1,1 meadx2@2,1 axex1@3,1", Stacks("chest"));
        // The weight sort leaves the chest in the same order, so the pouch only squeezes.
        game.Run("key LeftShift\nclick chest middle\nkey LeftShift up");
        Assert.Equal("woodx5@0,1 berriesx20@1,1 meadx2@2,1 axex1@3,1", Stacks("chest"));
        Assert.Contains("scale=0.86", Pouch("chest"));
    }

    [Fact]
    public void SortLeavesFavoritesAndTheHotbarUnlessSetAndMergesPartStacks()
    {
        // Alt with a left click favorites the stone at 2,1, and Alt with a right click favorites
        // slot 7,3, so the arrows there keep their place.
        game.Run(Setup + "\ngive wood 4 player 6 1\nkey LeftAlt\nclick p:2,1\nclick p:7,3 right\nkey LeftAlt up\nclick inv middle");
        // The favorite stone and the favorite slot stay; the wood is merged into one stack.
        Assert.Equal("woodx3@1,0 stonex10@2,1 resinx7@0,3 woodx24@1,3 berriesx5@2,3 arrowsx40@7,3", Stacks("player"));
        Set("05 - Sorting/Include hotbar", "true");
        Set("05 - Sorting/Merge stacks", "false");
        // With the hotbar included and merging off, the hotbar wood 3 joins the sort, and the
        // stacks of 24, 4 and 3 stay apart; the favorite stone and the favorite slot still hold.
        game.Run("give wood 4 player 6 1\nclick inv middle");
        Assert.Equal("stonex10@2,1 resinx7@0,3 woodx24@1,3 woodx4@2,3 woodx3@3,3 berriesx5@4,3 arrowsx40@7,3", Stacks("player"));
        // In a container, the favorite items come first.
        game.Run("give stone 2 chest 4 0\nclick chest middle");
        Assert.Equal("stonex2@0,1 woodx5@1,1 berriesx20@2,1", Stacks("chest"));
    }

    [Fact]
    public void RightClickDoesNothingUntilSetAndShiftRightClickDoesEverything()
    {
        // Right click has no binding by default, so no rustle plays and the pouch still shows 6 at
        // scale 1.
        game.Run(Setup + "\nclick inv right");
        Assert.DoesNotContain("rustle", game.Run("sounds"));
        Assert.Equal("NorveRoInventory sprite=NorveRo_pouch_closed count=6 scale=1", Pouch("inv"));
        // Quick stack only into the open chest, restock also from the box.
        Set("00 - Controls/Right click", "QuickStackAndRestock");
        Set("01 - Quick Stacking/Range", "0");
        // With range 0, wood and berries go only to the open chest, and the stone stays because
        // only the box holds stone. The restock still draws the box's 10 arrows, bringing 40 up to
        // 50.
        game.Run("click inv right");
        Assert.Equal("woodx3@1,0 stonex10@2,1 resinx7@0,2 arrowsx50@7,3", Stacks("player"));
        Assert.Equal("woodx25@0,1 berriesx25@1,1", Stacks("chest"));
        Set("01 - Quick Stacking/Range", "10");
        // Shift with right click does everything: stone 10 joins the chest's new 4 to make 14,
        // arrows 50 join the box's new 5 to make 55, then every inventory used is sorted, which
        // moves the player's resin to 0,3.
        game.Run("give stone 4 chest 4 0\ngive arrows 5 box 3 0\nkey LeftShift\nclick inv right\nkey LeftShift up");
        // Stacked, then the player and both containers used are sorted.
        Assert.Equal("woodx3@1,0 resinx7@0,3", Stacks("player"));
        Assert.Equal("stonex14@0,1 woodx25@1,1 berriesx25@2,1", Stacks("chest"));
        Assert.Equal("stonex3@0,1 arrowsx55@1,1", Stacks("box"));
        // Shift is held again; with nothing left to do, the repeat only squeezes the pouch.
        game.Run("wait 1\nkey LeftShift");
        Assert.Contains("scale=0.86", game.Run("click inv right\npouches").Split('\n')[0]);
        Assert.Equal("woodx3@1,0 resinx7@0,3", Stacks("player"));
    }

    [Fact]
    public void AHeldItemDroppedOnAPouchIsQuickStackedOrToppedUp()
    {
        // Clicking 5,2 picks up the wood 20, and dropping it on the inventory pouch sends it to
        // the chest along with the wood 7 at 6,1: 5 plus 20 plus 7 makes 32.
        game.Run(Setup + "\ngive wood 7 player 6 1\nclick p:5,2\nclick inv");
        // Every stack of wood but the hotbar's goes; the held one is let go.
        Assert.Equal("woodx3@1,0 stonex10@2,1 resinx7@0,2 berriesx5@1,3 arrowsx40@7,3", Stacks("player"));
        Assert.Equal("woodx32@0,1 berriesx20@1,1", Stacks("chest"));
        // The held berries 5, dropped on the chest's pouch, are topped up with all 20 of the
        // chest's berries to make 25, while the stack of 40 is left alone.
        game.Run("give berries 40 player 2 3\nclick p:1,3\nclick chest");
        Assert.Equal("woodx32@0,1", Stacks("chest"));
        Assert.Equal("woodx3@1,0 stonex10@2,1 resinx7@0,2 berriesx25@1,3 berriesx40@2,3 arrowsx40@7,3", Stacks("player"));
        game.Run("wait 1");
        // Resin is nowhere: the pouch squeezes and the resin stays held.
        Assert.Contains("scale=0.86", game.Run("click p:0,2\nclick inv\npouches").Split('\n')[0]);
        Assert.Contains("scale=0.86", game.Run("click chest\npouches").Split('\n')[1]);
        // Putting the held item down at 3,2 shows the resin was still held after both squeezes.
        game.Run("click p:3,2");
        Assert.Contains("resinx7@3,2", Stacks("player"));
    }

    [Fact]
    public void HoveringAPouchRingsWhatWouldMoveAndAHeldItemThatWouldMoveOpensIt()
    {
        game.Run(Setup);
        string tip = game.Run("enter inv\ntooltip inv");
        // Four stacks would go into chest and box: the wood at 5,2, the stone, the berries and the
        // arrows. Berries and arrows would also restock, so those two slots carry both rings.
        Assert.Contains("Quick stack: <color=#FFD91A>4 stacks</color> into <color=orange>2</color> containers\n<color=#FFD91A>-64.5</color> weight", tip);
        Assert.Contains("Restock: <color=#60A8E5>2 stacks</color> from <color=orange>2</color> containers\n<color=#60A8E5>+3</color> weight", tip);
        Assert.Equal("p:2,1 StackRing#FFD91A\np:5,2 StackRing#FFD91A\np:1,3 StackRing#FFD91A RestockRing#60A8E5\np:7,3 StackRing#FFD91A RestockRing#60A8E5\n", game.Run("frames"));
        // From the chest's pouch only the wood and the berries count, since the chest holds those
        // kinds, and leaving clears every ring.
        tip = game.Run("enter chest\ntooltip chest");
        Assert.Contains("Quick stack: <color=#FFD91A>2 stacks</color> into <color=orange>1</color> container\n", tip);
        Assert.Equal("p:5,2 StackRing#FFD91A\np:1,3 StackRing#FFD91A RestockRing#60A8E5\n", game.Run("frames"));
        Assert.Equal("", game.Run("leave\nframes"));
        // Wood would move both ways; resin nowhere.
        Assert.DoesNotContain("closed", game.Run("click p:5,2\npouches"));
        Assert.Equal("p:5,2 StackRing#FFD91A\n", game.Run("enter inv\nframes"));
        // Putting the wood back and holding the resin instead leaves the pouch shut once the wait
        // is over.
        Assert.DoesNotContain("open", game.Run("leave\nwait 0.5\nclick p:5,2\nclick p:0,2\nwait 1\npouches"));
    }

    [Fact]
    public void MiddleClickOnAPanelTheDropAreaOrASlotActsOnThatSide()
    {
        // A middle click on the player's panel sorts only the player; the axe given to the chest
        // waits for the container click.
        game.Run(Setup + "\ngive axe 1 chest 0 0\nclick player middle");
        string sorted = "woodx3@1,0 resinx7@0,3 stonex10@1,3 woodx20@2,3 berriesx5@3,3 arrowsx40@4,3";
        Assert.Equal(sorted, Stacks("player"));
        game.Run("click container middle");
        Assert.Equal("woodx5@0,1 berriesx20@1,1 axex1@2,1", Stacks("chest"));
        // The drop area splits halfway between the player's panel (down to 150) and the container's (up to 50).
        game.Run("give axe 1 chest 0 0\nkey LeftShift\nclick drop middle at 0 101\nkey LeftShift up");
        Assert.Equal("woodx20@0,3 stonex10@1,3 arrowsx40@2,3 resinx7@3,3 berriesx5@4,3", Stacks("player").Substring(11));
        Assert.Equal("axex1@0,0 woodx5@0,1 berriesx20@1,1 axex1@2,1", Stacks("chest"));
        // y 99 falls on the container's side and shift is up, so the chest is sorted by type and
        // the second axe lands at 3,1.
        game.Run("click drop middle at 0 99");
        Assert.Equal("woodx5@0,1 berriesx20@1,1 axex1@2,1 axex1@3,1", Stacks("chest"));
        // A middle click on a player slot sorts the player by type again, back to the first order.
        game.Run("click p:7,3 middle");
        Assert.Equal(sorted, Stacks("player"));
        // Shift with a middle click on a container slot sorts the chest by weight, which changes
        // nothing here, so the chest pouch squeezes.
        game.Run("wait 1\nkey LeftShift\nclick c:0,1 middle");
        Assert.Equal("woodx5@0,1 berriesx20@1,1 axex1@2,1 axex1@3,1", Stacks("chest"));
        Assert.Contains("scale=0.86", Pouch("chest"));
    }

    [Fact]
    public void PlaceStacksQuickStacksIntoThatContainerUnlessBusyOrTurnedOff()
    {
        // Setup is reused without opening the chest: a container marked busy is placed at 2 0 0,
        // and place stacks runs on the chest.
        game.Run(Setup.Replace("open chest", "place busy 2 0 0 busy\ngive resin 1 busy\nplacestacks chest"));
        Assert.Equal("woodx3@1,0 stonex10@2,1 resinx7@0,2 arrowsx40@7,3", Stacks("player"));
        Assert.Equal("woodx25@0,1 berriesx25@1,1", Stacks("chest"));
        // A second run finds nothing to move and shows no message.
        Assert.Equal("", game.Run("placestacks chest\nmessages"));
        // The busy container refuses with the in-use message and keeps its single resin, and the
        // player's resin stays.
        Assert.Equal("$msg_inuse\n", game.Run("placestacks busy\nmessages"));
        Assert.Equal("resinx1@0,1", Stacks("busy"));
        // The game's own moves the hotbar's stack too.
        Set("01 - Quick Stacking/Place stacks uses quick stack", "false");
        // The hotbar wood now goes too, leaving stone, resin and arrows on the player.
        game.Run("placestacks chest");
        Assert.Equal("stonex10@2,1 resinx7@0,2 arrowsx40@7,3", Stacks("player"));
    }

    [Fact]
    public void FeedbackOfTheClicksRunsToItsEndAndComesBackToRest()
    {
        // Console.Error is captured so the final assert can require that the whole sequence wrote
        // no errors; the finally puts the old writer back even when an assert fails.
        StringWriter errors = new StringWriter();
        TextWriter stderr = Console.Error;
        Console.SetError(errors);
        try
        {
            // The log and the sounds are read once after a 3 second wait, so the exact comparisons
            // later see only what the clicks cause; the pouch is caught mid-pop at scale 1.01.
            game.Run(Setup + "\nwait 3\nlog\nsounds\nclick inv left");
            Assert.Contains("sprite=NorveRo_pouch_open count=2 scale=1.01", Pouch("inv"));
            game.Run("wait 0.5");
            // A burst at each container used.
            Light[] bursts = Resources.FindObjectsOfTypeAll<Light>().Where(l => l.gameObject.activeInHierarchy && l.transform.parent.name == "NorveRoBurst").ToArray();
            // One burst each for the chest and the box that took items.
            Assert.Equal(2, bursts.Length);
            Assert.Equal("rustle\npickup\nchest_open\nchest_open\n", game.Run("sounds"));
            // The chest's 10 arrows top up the 10 at 3,3 through the chest's pouch, with a single
            // container sound.
            game.Run("give arrows 10 chest\ngive arrows 10 player 3 3\nkey LeftShift\nclick chest left\nkey LeftShift up\nwait 0.5");
            Assert.Equal("rustle\ndrop\nchest_open\n", game.Run("sounds"));
            // The restock ends with a blue burst over the player.
            Assert.Contains(Resources.FindObjectsOfTypeAll<Light>(), l => l.gameObject.activeInHierarchy && l.transform.parent.name == "NorveRoBurstBlue");
            // At 0.1 seconds after the shift-middle click, the pouch icon, the weight icon and the
            // icon in slot 0,3 are still moving.
            game.Run("wait 3\nkey LeftShift\ngive stone 5 player 5 1\nclick inv middle\nkey LeftShift up\nwait 0.1");
            // Sort by weight: the pouch rocks, the weight tile shakes, the sorted icons ripple.
            Assert.NotEqual(0f, Ui("Player/NorveRoInventory/icon").localRotation.z);
            Assert.NotEqual(0f, Ui("Player/Weight/icon").localPosition.x);
            Assert.NotEqual(1f, Ui("Player/PlayerGrid/slot 0,3/icon").localScale.x);
            // After 3 seconds all feedback is over: the transforms are back at rest, both pouches
            // are closed with the player's count at 4, no burst is active, and the log holds
            // nothing new.
            game.Run("wait 3");
            Assert.Equal("rustle\nmoveitem\n", game.Run("sounds"));
            Assert.Equal(0f, Ui("Player/NorveRoInventory/icon").localRotation.z);
            Assert.Equal(new Vector3(0f, 8f, 0f), Ui("Player/NorveRoInventory/icon").localPosition);
            Assert.Equal(new Vector3(0f, 8f, 0f), Ui("Player/Weight/icon").localPosition);
            Assert.Equal(1f, Ui("Player/PlayerGrid/slot 0,3/icon").localScale.x);
            Assert.Equal("NorveRoInventory sprite=NorveRo_pouch_closed count=4 scale=1\nNorveRoChest sprite=NorveRo_pouch_closed count=2 scale=1\n", game.Run("pouches"));
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Light>(), l => l.transform.parent.name.StartsWith("NorveRoBurst") && l.gameObject.activeInHierarchy);
            Assert.Equal("", game.Run("log"));
        }
        finally
        {
            Console.SetError(stderr);
        }
        Assert.Equal("", errors.ToString());
    }
}
