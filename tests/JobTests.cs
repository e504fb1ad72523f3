/*
 * One short test for each job of the plug-in, each run through AutoSmeltPlugin as the host starts
 * it: Awake, the game's patched methods, and the engine's Update and OnGUI frames.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static AutoSmeltInBag.Tests.PluginHost;

namespace AutoSmeltInBag.Tests
{
    public class JobTests
    {
        [Fact]
        public void Load_BindsSettingsTriesTheCatalogAndInstallsPostfixesUntilDestroyed()
        {
            // With the tables loaded before Awake, the catalog can be built during Awake itself,
            // which the IsInitialized check below depends on.
            using var host = new PluginHost(tablesFirst: true);

            // No config text was written first, so every line searched for here is one Awake
            // writes as a default, including the range notes of the two clamped settings.
            string config = host.ConfigText;
            foreach (string line in new[]
            {
                "[General]", "Enabled = true", "UseMechaEnergy = true", "ScanIntervalTicks = 30", "# Range: 1 to 120",
                "BaseBatchesPerTick = 4", "# Range: 1 to 50", "ShowPopupTip = false", "RecordPlanetStatistics = true",
                "[UI]", "EnableControlPanel = true", "[Logging]", "EchoLogsToBepInEx = true", "# 总开关：是否启用背包便携熔炉后台自动冶炼。",
                "[OreTargets]",
            })
            {
                Assert.Contains(line, config);
            }
            Assert.True(host.Plugin.Catalog.IsInitialized);
            Assert.Contains("[Info   :AutoSmeltInBag] AutoSmeltInBag v0.1.0 initialized.", host.Log);

            var tick = AccessTools.Method(typeof(Player), nameof(Player.GameTick));
            // Awake installs exactly one postfix on Player.GameTick, and that postfix runs the
            // scans in the other tests.
            Assert.Single(Harmony.GetPatchInfo(tick).Postfixes);
            // OnDestroy is sent directly here; the checks after it accept either no patch info or
            // an empty postfix list, and also require the static Instance to be cleared.
            EngineHost.Send(host.Plugin, "OnDestroy");
            Assert.True(Harmony.GetPatchInfo(tick) == null || Harmony.GetPatchInfo(tick).Postfixes.Count == 0);
            Assert.Null(AutoSmeltPlugin.Instance);
        }

        [Fact]
        public void Catalog_IsBuiltWhenTheGameEndsLoading_AndBindsOneTargetPerGroup()
        {
            using var host = new PluginHost();
            // Without tables at Awake, the catalog stays unbuilt until the game's load-work-ended
            // event fires.
            Assert.False(host.Plugin.Catalog.IsInitialized);

            LoadTables();
            VFPreload.InvokeOnLoadWorkEnded();

            var groups = host.Plugin.Catalog.Groups;
            // Groups come in ascending ore ID, and only ores with at least one smelting option
            // appear.
            Assert.Equal(new[] { IronOre, CopperOre, Stone, Coal }, groups.Select(g => g.OreItemId));
            // Steel is listed under iron ore, reached through the ingot: the log line below shows
            // it as three ore to one steel with the 直通 tag.
            Assert.Equal(new[] { IronIngot, Magnet, Steel }, groups[0].Options.Select(o => o.OutputItemId));
            Assert.Equal(new[] { StoneBrick, Glass }, groups[2].Options.Select(o => o.OutputItemId));
            Assert.Contains("[Catalog] I1001(1001): 1->1 I1101[R1], 1->1 I1102[R2], 3->1 I1103[直通]", host.Log);
            string config = host.ConfigText;
            Assert.Contains("Target_1001_IronOre = 1101", config);
            Assert.Contains("Target_1005_Stone = 1108", config);
            // Iron and stone get their first option as the default target, while coal's key is
            // written as 0, the same value the panel's pause button writes.
            Assert.Contains("Target_1006_Coal = 0", config);
        }

        [Fact]
        public void BagSmelting_ConvertsOreEveryScanInterval_ChargingEnergyAndRecordingStatsAndPopups()
        {
            using var host = new PluginHost("[General]\nShowPopupTip = true\n");
            host.Begin((IronOre, 10, 0), (CopperOre, 2, 0));

            // With the default interval of 30, the first 29 ticks change nothing and the scan runs
            // on the 30th.
            host.Tick(29);
            Assert.Equal(10, host.Bag.GetItemCount(IronOre));
            host.Tick();

            // The budget of four batches goes to iron ore, the first group, which has ore for all
            // of it, so copper ore stays at two.
            Assert.Equal(6, host.Bag.GetItemCount(IronOre));
            Assert.Equal(4, host.Bag.GetItemCount(IronIngot));
            Assert.Equal(2, host.Bag.GetItemCount(CopperOre));
            // Each iron batch costs 60 ticks × 6000 J = 360000 J, so four batches draw 1.44 MJ
            // from the 100 MJ core, the figure the log line reports.
            Assert.Equal(100e6 - 4 * 360000, host.Player.mecha.coreEnergy, 3);
            Assert.Equal(4, host.Stats.consumeRegister[IronOre]);
            Assert.Equal(4, host.Stats.productRegister[IronIngot]);
            // One popup per product carries the whole count of four, rather than one popup per
            // batch.
            Assert.Equal(new[] { (IronIngot, 4) }, UIItemup.shown);
            Assert.Contains("[熔炼] 4xI1001 -> 4xI1101, -1.44 MJ", host.Log);
        }

        [Fact]
        public void Guards_SkipTheScanWithTheirReason()
        {
            // An interval of one makes every tick a scan, so each guard below needs just one tick.
            using var host = new PluginHost("[General]\nScanIntervalTicks = 1\n");
            host.Begin((IronOre, 10, 0));
            var telemetry = host.Plugin.Telemetry;

            // Each guard is lifted again before the next is tried, so only one reason applies at a
            // time.
            host.Config.Enabled.Value = false;
            host.Tick();
            Assert.Equal("总开关已关闭", telemetry.LastSkipReason);
            host.Config.Enabled.Value = true;

            host.Player.inhandItemId = Magnet;
            host.Tick();
            Assert.Equal("抓物保护中 (ItemID=1102)", telemetry.LastSkipReason);
            host.Player.inhandItemId = 0;

            host.Player.isAlive = false;
            host.Tick();
            Assert.Equal("玩家未存活或背包不可用", telemetry.LastSkipReason);
            // None of the guarded ticks touched the ore.
            Assert.Equal(10, host.Bag.GetItemCount(IronOre));

            host.Player.isAlive = true;
            // Emptying the only ore cell is reported as idle rather than as a guard.
            host.Bag.grids[0].count = 0;
            host.Tick();
            Assert.Equal("空闲 (无可熔炼矿石)", telemetry.LastSkipReason);
        }

        [Fact]
        public void SaveChange_ResetsTheTickCounterAndLogDedup()
        {
            using var host = new PluginHost();
            host.Begin((IronOre, 10, 0));
            // Locking recipe 1 makes the iron target fall back to another option, which logs a
            // [降级] line.
            GameMain.history.recipeUnlocked.Remove(1);
            host.Tick(30);
            Assert.Equal(1, host.Count("[降级]"));
            // This brings the count to 59, one short of the next scan, so a counter that survived
            // the save change would scan on the very next tick.
            host.Tick(29);

            GameMain.End();
            Assert.Contains("[系统] 已退出当前存档", host.Log);
            Assert.Equal("等待存档加载", host.Plugin.Telemetry.LastSkipReason);
            GameMain.Begin();
            Assert.Contains("[系统] 检测到存档载入", host.Log);

            // Only one tick has passed since the new save began, so no scan runs and iron ore
            // stays at six.
            host.Tick();
            Assert.Equal(6, host.Bag.GetItemCount(IronOre));
            // The 30th tick after Begin scans again, and a second [降级] line shows the dedup was
            // cleared along with the save.
            host.Tick(29);
            Assert.Equal(2, host.Count("[降级]"));
            Assert.Equal(2, host.Bag.GetItemCount(IronOre));
        }

        [Fact]
        public void ControlPanel_F9ShowsStateAndWritesClicksIntoTheConfigFile()
        {
            using var host = new PluginHost();
            host.Begin((IronOre, 10, 0));
            Assert.Empty(host.Frame());

            EngineHost.PressKey(KeyCode.F9);
            string[] lines = host.Frame();
            // The third line shows zero total batches because no tick has run yet.
            Assert.Contains("累计批次数: 0", lines[2]);
            // An ore row shows the bag count, a pause button and one button per option, with
            // brackets around the current target.
            Assert.Contains("I1001 (x10)  <暂停>  <[I1101(1:1)]>  <I1102(1:1)>  <I1103(直通)>", lines);
            Assert.Contains("<● 总开关：已开启>  <⚡ 机甲耗能：开启 (20%锁)>", lines);

            EngineHost.Click("I1102");
            EngineHost.MoveSlider(0, 60f);
            host.Frame();

            Assert.Contains("Target_1001_IronOre = 1102", host.ConfigText);
            Assert.Contains("ScanIntervalTicks = 60", host.ConfigText);
            // A fresh ConfigFile on the same path reads 1102, so the click reached the file on
            // disk.
            Assert.Equal(1102, new ConfigFile(host.ConfigPath).Bind("OreTargets", "Target_1001_IronOre", -1, "").Value);
            lines = host.Frame();
            // The log section follows the heading line that starts with 【4., and the line right
            // after that heading holds the target change.
            int newestLog = System.Array.FindIndex(lines, line => line.StartsWith("【4.")) + 1;
            Assert.EndsWith("[设置] I1001 目标切换为 [I1102]", lines[newestLog]);

            EngineHost.PressKey(KeyCode.F9);
            Assert.Empty(host.Frame());
        }

        [Fact]
        public void TransactionLog_KeepsTheNewestFifteenOldestFirst_AndEchoesThem()
        {
            using var host = new PluginHost();
            var telemetry = host.Plugin.Telemetry;
            for (int i = 0; i < 17; i++)
            {
                telemetry.AddLog("熔炼", "m" + i);
            }

            var entries = new System.Collections.Generic.List<TransactionLogEntry>();
            telemetry.CopyLogs(entries);
            // Seventeen entries go into a log that keeps fifteen, so m0 and m1 are dropped and the
            // rest come back oldest first.
            Assert.Equal(Enumerable.Range(2, 15).Select(i => "m" + i), entries.Select(e => e.Message));
            // Each added entry is also echoed to the loader's console at Info level for this
            // category.
            Assert.Contains("[Info   :AutoSmeltInBag] [熔炼] m16", host.Log);
        }
    }
}
