/*
 * The rules that the jobs rest on, grouped by part: catalog, config, resolving, engine, telemetry
 * and panel. Each runs through the plug-in as its host starts it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static AutoSmeltInBag.Tests.PluginHost;

namespace AutoSmeltInBag.Tests
{
    public class CatalogRuleTests
    {
        [Fact]
        public void Build_KeepsOneInputSmeltRecipes_FirstPerProduct_SortedByRecipeId_AndDropsEmptyGroups()
        {
            using var host = new PluginHost();
            // Recipe 5 gives the same ingot as recipe 12 and comes after it, so it is dropped.
            // Recipe 8 is not a smelt and recipe 9 has two inputs, so copper ore and stone end
            // with no options and their groups vanish.
            LoadTables(
                Recipe(12, IronOre, 1, IronIngot, 2),
                Recipe(3, IronOre, 1, Magnet, 1, time: 90),
                Recipe(5, IronOre, 1, IronIngot, 1),
                Recipe(7, IronIngot, 3, Steel, 1, time: 180),
                Recipe(8, CopperOre, 1, CopperIngot, 1, type: ERecipeType.Assemble),
                new RecipeProto { ID = 9, Type = ERecipeType.Smelt, Items = new[] { Stone, Coal }, ItemCounts = new[] { 1, 1 }, Results = new[] { Glass }, ResultCounts = new[] { 1 } });
            VFPreload.InvokeOnLoadWorkEnded();

            var group = Assert.Single(host.Plugin.Catalog.Groups);
            // Single-recipe options are sorted by recipe ID, 3 then 12, and the derived steel
            // option comes after them.
            Assert.Equal(new[] { 3, 12, 7 }, group.Options.Select(o => o.PrimaryRecipeId));
            // The default target is the option with the lowest recipe ID, here magnet from recipe
            // 3.
            Assert.Equal(Magnet, group.DefaultPrimaryOutputId);
            Assert.Equal(2, group.Options[1].OutputCount);
            var steel = group.Options[2];
            Assert.True(steel.IsVirtualDirect);
            // Steel takes three ingots and recipe 12 gives two per ore, so two ore are needed per
            // steel.
            Assert.Equal(2, steel.InputCount);
            // The time adds both steps: two runs of recipe 12 at 60 ticks plus one run of recipe 7
            // at 180 makes 300 ticks, and the energy is 6000 J per tick.
            Assert.Equal(2 * 60 + 180, steel.TimeSpendTicks);
            Assert.Equal(300 * 6000.0, steel.EnergyCostJoules);
            // The required recipes are listed in the order they run: ingot first, then steel.
            Assert.Equal(new[] { 12, 7 }, steel.RequiredRecipeIds);
        }

        [Fact]
        public void Build_WaitsForTheTables_AndALaterTickBuilds()
        {
            using var host = new PluginHost();
            LoadTables();
            // With the items table cleared, neither the load event nor Begin can build the
            // catalog, so no [OreTargets] section is written.
            LDB.items = null;
            host.Begin((IronOre, 10, 0));
            Assert.False(host.Plugin.Catalog.IsInitialized);
            Assert.DoesNotContain("[OreTargets]", host.ConfigText);

            LoadTables();
            // The first tick after the tables return builds the catalog and writes the default
            // targets.
            host.Tick();
            Assert.True(host.Plugin.Catalog.IsInitialized);
            Assert.Contains("Target_1001_IronOre = 1101", host.ConfigText);
        }
    }

    public class ConfigRuleTests
    {
        [Fact]
        public void File_ValuesAreClampedIntoRange_SetTargetsKept_AndUnknownOresIgnored()
        {
            // 500 is above the 1 to 120 range and 0 is below the 1 to 50 range, so each is clamped
            // to the nearer end.
            using var host = new PluginHost("[General]\nScanIntervalTicks = 500\nBaseBatchesPerTick = 0\n[OreTargets]\nTarget_1001_IronOre = 1102\n");
            Assert.Equal(120, host.Config.ScanIntervalTicks.Value);
            Assert.Equal(1, host.Config.BaseBatchesPerTick.Value);
            Assert.Contains("Target_1001_IronOre = 1102", host.ConfigText);

            host.Begin();
            // Building the catalog at Begin keeps the 1102 already in the file rather than writing
            // the default 1101.
            Assert.Contains("Target_1001_IronOre = 1102", host.ConfigText);
            string before = host.ConfigText;
            // Ore 1003 has no group in the catalog, so setting a target for it leaves the file
            // unchanged.
            host.Config.SetConfiguredTargetOutput(1003, Glass);
            Assert.Equal(before, host.ConfigText);
        }
    }

    public class ResolveRuleTests
    {
        [Fact]
        public void Resolve_FallsBackToLowestUnlocked_PausesWithoutFallback_AndFindsNothingWhenAllLocked()
        {
            using var host = new PluginHost();
            host.Begin();
            var catalog = host.Plugin.Catalog;
            catalog.TryGetGroup(IronOre, out var iron);
            GameMain.history.recipeUnlocked.Remove(1);

            // Asked for the locked ingot, resolving returns magnet, the lowest unlocked option,
            // flags the fallback and reports the ingot as the missing output.
            var option = catalog.ResolveEffectiveOption(iron, IronIngot, GameMain.history, false, out bool fellBack, out int missing);
            Assert.Equal(Magnet, option.OutputItemId);
            Assert.True(fellBack);
            Assert.Equal(IronIngot, missing);

            // A requested output of 0 means paused, so nothing is resolved and no fallback is
            // flagged.
            Assert.Null(catalog.ResolveEffectiveOption(iron, 0, GameMain.history, false, out fellBack, out _));
            Assert.False(fellBack);

            GameMain.history.recipeUnlocked.Clear();
            // With every recipe locked there is nothing to fall back to, so the result is null
            // while the fallback flag is still set.
            Assert.Null(catalog.ResolveEffectiveOption(iron, Magnet, GameMain.history, false, out fellBack, out _));
            Assert.True(fellBack);
        }
    }

    public class EngineRuleTests
    {
        private const string EveryTick = "[General]\nScanIntervalTicks = 1\n";

        [Fact]
        public void Batches_AreCappedByReplicateSpeedWithAFloorOfOne_FromARotatingFirstGroup()
        {
            // With a base of one batch, a replicate speed of 0.4 still gives one batch per scan
            // and a speed of 2.6 gives three.
            using var host = new PluginHost(EveryTick + "BaseBatchesPerTick = 1\n");
            host.Begin((IronOre, 10, 0), (CopperOre, 10, 0));
            host.Player.mecha.replicateSpeed = 0.4f;

            // The single batch goes to iron on the first scan and to copper on the second, because
            // the group that starts each scan moves on every time.
            host.Tick();
            Assert.Equal((1, 0), (host.Bag.GetItemCount(IronIngot), host.Bag.GetItemCount(CopperIngot)));
            host.Tick();
            Assert.Equal((1, 1), (host.Bag.GetItemCount(IronIngot), host.Bag.GetItemCount(CopperIngot)));

            // On the third scan iron is first again and takes all three batches.
            host.Player.mecha.replicateSpeed = 2.6f;
            host.Tick();
            Assert.Equal((4, 1), (host.Bag.GetItemCount(IronIngot), host.Bag.GetItemCount(CopperIngot)));
        }

        [Fact]
        public void Energy_KeepsTheReserveAndLogsTheLockOnce_AndFreeModeChargesNothing()
        {
            using var host = new PluginHost(EveryTick);
            host.Begin((IronOre, 10, 0));
            // The reserve is 20% of the 100 MJ cap, 20 MJ. From 20.5 MJ one batch of 0.36 MJ
            // leaves 20.14 MJ, and a second would leave 19.78 MJ, below the reserve, so it is
            // blocked.
            host.Player.mecha.coreEnergy = 20.5e6;

            // Three ticks hit the lock, yet the [低电] line is logged only once.
            host.Tick(3);
            Assert.Equal(1, host.Bag.GetItemCount(IronIngot));
            Assert.Equal(1, host.Count("[低电]"));
            Assert.True(host.Plugin.Telemetry.IsLowEnergyLocked);
            Assert.Equal("20% 低电量休眠锁拦截", host.Plugin.Telemetry.LastSkipReason);

            // With mecha energy off, four batches run and the core stays at 20.14 MJ.
            host.Config.UseMechaEnergy.Value = false;
            host.Tick();
            Assert.Equal(5, host.Bag.GetItemCount(IronIngot));
            Assert.Equal(20.14e6, host.Player.mecha.coreEnergy, 3);
            Assert.Contains("4xI1001 -> 4xI1101, 免费", host.Log);
        }

        [Fact]
        public void FullBag_SkipsAndLogsOncePerOre_UntilThereIsRoom()
        {
            using var host = new PluginHost(EveryTick);
            host.Begin();
            // Two cells hold five iron ore and a full stack of 100 magnets, so no cell is free for
            // an ingot.
            host.Player.package = new StorageComponent(2);
            host.Bag.grids[0] = new StorageComponent.GRID { itemId = IronOre, count = 5 };
            host.Bag.grids[1] = new StorageComponent.GRID { itemId = Magnet, count = 100 };

            host.Tick(2);
            Assert.Equal(5, host.Bag.GetItemCount(IronOre));
            Assert.Equal(1, host.Count("[满包]"));

            // Freeing the magnet cell lets the next scan place four ingots.
            host.Bag.grids[1] = default;
            host.Tick();
            Assert.Equal(4, host.Bag.GetItemCount(IronIngot));
        }

        [Fact]
        public void ShortAdd_IsRolledBack_WithOreAndIncBackInTheBagAndNoEnergyCharged()
        {
            using var host = new PluginHost(EveryTick);
            host.Begin();
            // The bag stacks ingots to 100 while the item table says 200, so the space check passes
            // and the add stores nothing.
            StorageComponent.itemStackCount[IronIngot] = 0;
            LDB.items.Select(IronIngot).StackSize = 200;
            host.Player.package = new StorageComponent(2);
            // 30 inc over 10 ore is 3 per ore, which is the inc the log reports as returned with
            // the one ore.
            host.Bag.grids[0] = new StorageComponent.GRID { itemId = IronOre, count = 10, inc = 30 };
            host.Bag.grids[1] = new StorageComponent.GRID { itemId = IronIngot, count = 100 };

            host.Tick();
            Assert.Equal((10, 30), (host.Bag.grids[0].count, host.Bag.grids[0].inc));
            Assert.Equal(100, host.Bag.GetItemCount(IronIngot));
            // The rolled-back batch is not charged any energy.
            Assert.Equal(100e6, host.Player.mecha.coreEnergy);
            Assert.Contains("[回滚] 放入 I1101 仅成功 0/1，已完整退回 1xI1001 (inc=3)", host.Log);
        }

        [Fact]
        public void Inc_IsCarriedOverInProportion_UpToFourPerProduct()
        {
            using var host = new PluginHost(EveryTick + "[OreTargets]\nTarget_1005_Stone = 1110\n");
            // Stone targets glass here, two stone per glass, so one batch uses both stone cells'
            // worth of ore and inc.
            host.Begin((IronOre, 1, 10), (Stone, 2, 3));

            host.Tick();
            // Iron's ten inc on one ore is cut to the cap of four on its single ingot, while the
            // single glass ends with one.
            Assert.Equal(4, host.Bag.grids.Single(g => g.itemId == IronIngot).inc);
            Assert.Equal(1, host.Bag.grids.Single(g => g.itemId == Glass).inc);
            Assert.Contains("1xI1001 -> 1xI1101, inc 10->4", host.Log);
        }

        [Fact]
        public void StatisticsAndPopups_AreRecordedOnlyWhenSwitchedOn()
        {
            // Popups are off by default, so this config switches off both planet statistics and
            // popups.
            using var host = new PluginHost(EveryTick + "RecordPlanetStatistics = false\n");
            host.Begin((IronOre, 10, 0));

            host.Tick();
            Assert.Equal(4, host.Bag.GetItemCount(IronIngot));
            // Ingots are still produced, but nothing is added to the production register.
            Assert.Equal(0, host.Stats.productRegister[IronIngot]);
            Assert.Empty(UIItemup.shown);
        }
    }

    public class TelemetryRuleTests
    {
        [Fact]
        public void Echo_LevelFollowsTheCategory_StopsWhenSwitchedOff_AndClearEmptiesTheLog()
        {
            using var host = new PluginHost();
            var telemetry = host.Plugin.Telemetry;
            // 异常 echoes at Error level, the four warning categories at Warning level, and 设置 at
            // Info level.
            telemetry.AddLog("异常", "a");
            foreach (string warning in new[] { "低电", "降级", "满包", "回滚" }) telemetry.AddLog(warning, "w");
            telemetry.AddLog("设置", "i");
            Assert.Contains("[Error  :AutoSmeltInBag] [异常] a", host.Log);
            Assert.Equal(4, host.Count("[Warning:AutoSmeltInBag]"));
            Assert.Contains("[Info   :AutoSmeltInBag] [设置] i", host.Log);

            // With echo switched off, nothing more reaches the console.
            host.Config.EchoLogsToConsole.Value = false;
            telemetry.AddLog("异常", "quiet");
            Assert.DoesNotContain("quiet", host.Log);

            telemetry.ClearLogs();
            // The list starts with one entry, so an empty result shows CopyLogs clears it before
            // filling.
            var entries = new List<TransactionLogEntry> { default };
            telemetry.CopyLogs(entries);
            Assert.Empty(entries);
        }
    }

    public class PanelRuleTests
    {
        [Fact]
        public void DisabledPanel_StaysHiddenOnF9()
        {
            // With the panel disabled in config, F9 draws nothing.
            using var host = new PluginHost("[UI]\nEnableControlPanel = false\n");
            host.Begin();
            EngineHost.PressKey(KeyCode.F9);
            Assert.Empty(host.Frame());
        }

        [Fact]
        public void SwitchAndToggleClicks_AreWrittenIntoTheConfigFile()
        {
            using var host = new PluginHost();
            host.Begin((IronOre, 10, 0));
            EngineHost.PressKey(KeyCode.F9);
            host.Frame();

            // Clicks are matched by button text: these three flip mecha energy and popups and
            // pause iron ore.
            EngineHost.Click("机甲耗能");
            EngineHost.Click("产物气泡提示");
            EngineHost.Click("暂停");
            host.Frame();

            Assert.Contains("UseMechaEnergy = false", host.ConfigText);
            Assert.Contains("ShowPopupTip = true", host.ConfigText);
            // Pausing writes 0 as iron ore's target.
            Assert.Contains("Target_1001_IronOre = 0", host.ConfigText);
            Assert.Contains("[设置] 机甲耗能切换为 关闭(免费)", host.Log);
            Assert.Contains("[设置] I1001 设为 [暂停]", host.Log);
        }
    }
}
