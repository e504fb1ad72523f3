/*
 * Starts the plug-in as its host would, on the stand-ins: the loader creates it and runs Awake in
 * a fresh working folder, the game loads its tables and a save with one player, ticks the player,
 * the engine runs frames of the F9 panel, and the game ends the save before the plug-in is
 * destroyed. Everything printed below a heading comes from the plug-in's own code.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace AutoSmeltInBag
{
    internal static class ExampleHost
    {
        private static void Main()
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            string folder = Path.Combine(Path.GetTempPath(), "autosmelt-example-" + Guid.NewGuid().ToString("N"));
            string configPath = Path.Combine(folder, "BepInEx", "config", "com.autosmeltinbag.dsp.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            Directory.SetCurrentDirectory(folder);
            // The player's own setting from an earlier run: popups on.
            File.WriteAllText(configPath, "[General]\nShowPopupTip = true\n");

            Heading("Loader: AutoSmeltPlugin.Awake");
            var plugin = new AutoSmeltPlugin();
            EngineHost.Send(plugin, "Awake");

            Heading("Game: tables loaded, save begun");
            LoadTables();
            var player = new Player
            {
                mecha = new Mecha { coreEnergy = 100e6, coreEnergyCap = 100e6, replicateSpeed = 1.5f },
                package = new StorageComponent(12),
                factory = new PlanetFactory { index = 0 },
            };
            // TakeTailItems scans from the last cell backwards, so cell 5 is drawn before cell 0,
            // and its inc leaves in proportion. For example, taking 10 of its 40 gives inc 120 *
            // 10 / 40 = 30. Cells 6 to 11 stay empty for AddItemStacked.
            Put(player.package, 0, 1001, 60, 0);
            Put(player.package, 1, 1002, 30, 0);
            Put(player.package, 2, 1201, 5, 0);
            Put(player.package, 3, 1005, 40, 0);
            Put(player.package, 4, 1006, 20, 0);
            Put(player.package, 5, 1001, 40, 120);
            GameMain.mainPlayer = player;
            // Both registers have 2000 slots, so every item ID in the tables (highest 1201)
            // indexes them directly. The single stat sits at index 0, matching the factory's
            // index.
            GameMain.statistics = new GameStatData
            {
                production = new ProductionStatistics
                {
                    factoryStatPool = new[] { new FactoryProductionStat { productRegister = new int[2000], consumeRegister = new int[2000] } },
                },
            };
            GameMain.history = new GameHistoryData();
            // Every recipe unlocked but 4 (stone -> stone brick), the stone's default target.
            GameMain.history.recipeUnlocked.UnionWith(LDB.recipes.dataArray.Select(r => r.ID).Where(id => id != 4));
            // The tables-loaded signal comes before Begin, so both see LDB and the player already
            // filled in.
            VFPreload.InvokeOnLoadWorkEnded();
            GameMain.Begin();

            Heading("Before ticking");
            PrintBag(player);
            for (long time = 1; time <= 90; time++)
            {
                player.GameTick(time);
            }
            Heading("After 90 ticks (scan every 30)");
            PrintBag(player);
            var stat = GameMain.statistics.production.factoryStatPool[0];
            // Only items with a nonzero produced or consumed counter are printed.
            for (int id = 0; id < stat.productRegister.Length; id++)
            {
                if (stat.productRegister[id] > 0 || stat.consumeRegister[id] > 0)
                {
                    Console.WriteLine($"planet stats {SmeltRecipeCatalog.GetItemName(id)}: produced {stat.productRegister[id]}, consumed {stat.consumeRegister[id]}");
                }
            }
            Console.WriteLine("popups: " + string.Join(", ", UIItemup.shown.Select(p => $"{SmeltRecipeCatalog.GetItemName(p.itemId)} x{p.count}")));

            Heading("F9, one frame");
            // A pressed key is down only during the next RunFrame and is cleared after it.
            EngineHost.PressKey(KeyCode.F9);
            PrintLines(EngineHost.RunFrame(plugin));

            Heading("Click Magnet for iron ore and the master switch in one frame; the next frame");
            // A click goes to the first clickable control drawn whose plain text contains the
            // string. Clicks not taken during a frame are dropped at its end, so both are queued
            // before the first frame, which takes them. The second frame then draws the result.
            EngineHost.Click("Magnet");
            EngineHost.Click("总开关");
            EngineHost.RunFrame(plugin);
            PrintLines(EngineHost.RunFrame(plugin));

            Heading("30 more ticks with the switch off");
            for (long time = 91; time <= 120; time++)
            {
                player.GameTick(time);
            }
            PrintBag(player);
            Console.WriteLine("status: " + plugin.Telemetry.LastSkipReason);

            Heading("Game: save ended; loader: OnDestroy");
            GameMain.End();
            EngineHost.Send(plugin, "OnDestroy");

            Heading("Config file");
            // ConfigFile rewrites the file on each Bind and each Value set, so this shows the last
            // state saved.
            Console.WriteLine(File.ReadAllText(configPath));
            // The process leaves the folder before deleting it, so the folder is no longer its
            // working directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The game's item and recipe tables: four ores, their products, and one assembler recipe.
        /// </summary>
        private static void LoadTables()
        {
            LDB.items = new ProtoSet<ItemProto>(
                Item(1001, "Iron Ore"), Item(1002, "Copper Ore"), Item(1005, "Stone"), Item(1006, "Coal"),
                Item(1101, "Iron Ingot"), Item(1102, "Magnet"), Item(1103, "Steel"), Item(1104, "Copper Ingot"),
                Item(1108, "Stone Brick"), Item(1109, "Graphite"), Item(1110, "Glass"), Item(1201, "Gear"));
            // Iron ore and stone each have two smelt recipes. Recipe 5 takes three of its input
            // per output, and recipe 8 is an assembler recipe rather than a smelt.
            LDB.recipes = new ProtoSet<RecipeProto>(
                Recipe(1, ERecipeType.Smelt, 1001, 1, 1101, 1, 60),
                Recipe(2, ERecipeType.Smelt, 1001, 1, 1102, 1, 90),
                Recipe(3, ERecipeType.Smelt, 1002, 1, 1104, 1, 60),
                Recipe(4, ERecipeType.Smelt, 1005, 1, 1108, 1, 60),
                Recipe(5, ERecipeType.Smelt, 1101, 3, 1103, 1, 180),
                Recipe(6, ERecipeType.Smelt, 1005, 2, 1110, 1, 120),
                Recipe(7, ERecipeType.Smelt, 1006, 2, 1109, 1, 120),
                Recipe(8, ERecipeType.Assemble, 1101, 1, 1201, 1, 60));
            // The array is sized past the highest ID here. StackSizeOf falls back to 100 for an ID
            // it lacks or holds as zero.
            StorageComponent.itemStackCount = new int[2000];
            foreach (ItemProto item in LDB.items.dataArray)
            {
                StorageComponent.itemStackCount[item.ID] = item.StackSize;
            }
        }

        private static ItemProto Item(int id, string name) => new ItemProto { ID = id, name = name, StackSize = 100 };

        /// <summary>
        /// Each recipe built here has exactly one input and one output.
        /// </summary>
        private static RecipeProto Recipe(int id, ERecipeType type, int input, int inputCount, int output, int outputCount, int time)
        {
            return new RecipeProto
            {
                ID = id, Type = type, TimeSpend = time,
                Items = new[] { input }, ItemCounts = new[] { inputCount },
                Results = new[] { output }, ResultCounts = new[] { outputCount },
            };
        }

        private static void Put(StorageComponent bag, int cell, int itemId, int count, int inc)
        {
            // Setting stackSize to 100 here means AddItemStacked never looks up itemStackCount for
            // this cell. Filter stays 0, so the cell is unfiltered once emptied.
            bag.grids[cell] = new StorageComponent.GRID { itemId = itemId, count = count, inc = inc, stackSize = 100 };
        }

        private static void PrintBag(Player player)
        {
            // Empty cells are skipped, and inc is shown only when positive.
            var cells = player.package.grids.Where(g => g.count > 0)
                .Select(g => $"{SmeltRecipeCatalog.GetItemName(g.itemId)} x{g.count}" + (g.inc > 0 ? $" (inc {g.inc})" : ""));
            Console.WriteLine("bag: " + string.Join(", ", cells));
            // Core energy is in joules: 100e6 prints as 100.00 MJ.
            Console.WriteLine($"mecha energy: {player.mecha.coreEnergy / 1e6:F2} MJ");
        }

        private static void PrintLines(System.Collections.Generic.IReadOnlyList<string> lines)
        {
            foreach (string line in lines)
            {
                Console.WriteLine("  " + line);
            }
        }

        /// <summary>
        /// The newline puts a blank line between sections of output.
        /// </summary>
        private static void Heading(string text) => Console.WriteLine($"{Environment.NewLine}### {text}");
    }
}
