/*
 * Does the host's part for one test: a fresh working folder, the game stand-in's state cleared,
 * the loader's console captured, the plug-in created and woken as the loader does, and on dispose
 * destroyed so its postfixes are removed. The tables, player and ticks are the game's part.
 */
using System;
using System.IO;
using System.Linq;
using AutoSmeltInBag;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoSmeltInBag.Tests
{
    internal sealed class PluginHost : IDisposable
    {
        public const int IronOre = 1001, CopperOre = 1002, Stone = 1005, Coal = 1006;
        public const int IronIngot = 1101, Magnet = 1102, Steel = 1103, CopperIngot = 1104, StoneBrick = 1108, Graphite = 1109, Glass = 1110;

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "autosmelt-test-" + Guid.NewGuid().ToString("N"));
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        private long _time;

        /// <summary>
        /// Writes the given config text first, and loads the tables first when asked, then runs Awake.
        /// </summary>
        public PluginHost(string config = null, bool tablesFirst = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            Directory.SetCurrentDirectory(_folder);
            if (config != null) File.WriteAllText(ConfigPath, config);

            GameMain.mainPlayer = null;
            GameMain.history = null;
            GameMain.statistics = null;
            GameMain.isRunning = GameMain.isPaused = GameMain.isEnded = false;
            LDB.items = null;
            LDB.recipes = null;
            StorageComponent.itemStackCount = null;
            UIItemup.shown.Clear();
            if (tablesFirst) LoadTables();

            Console.SetOut(_log);
            Plugin = new AutoSmeltPlugin();
            EngineHost.Send(Plugin, "Awake");
        }

        public AutoSmeltPlugin Plugin { get; }
        public AutoSmeltConfig Config => Plugin.PluginConfig;
        public Player Player => GameMain.mainPlayer;
        public StorageComponent Bag => GameMain.mainPlayer.package;
        public FactoryProductionStat Stats => GameMain.statistics.production.factoryStatPool[0];
        public string ConfigPath => Path.Combine(_folder, "BepInEx", "config", "com.autosmeltinbag.dsp.cfg");
        public string ConfigText => File.ReadAllText(ConfigPath);
        public string Log => _log.ToString();

        public int Count(string text) => Log.Split('\n').Count(line => line.Contains(text));

        /// <summary>
        /// The standard tables unless recipes are given: smelt iron ore to ingot (1) and magnet (2),
        /// copper ore to ingot (3), stone to brick (4), 3 ingots to steel (5), 2 stone to glass (6),
        /// 2 coal to graphite (7).
        /// </summary>
        public static void LoadTables(params RecipeProto[] recipes)
        {
            int[] ids = { IronOre, CopperOre, Stone, Coal, IronIngot, Magnet, Steel, CopperIngot, StoneBrick, Graphite, Glass };
            LDB.items = new ProtoSet<ItemProto>(ids.Select(id => new ItemProto { ID = id, name = "I" + id, StackSize = 100 }).ToArray());
            LDB.recipes = new ProtoSet<RecipeProto>(recipes.Length > 0 ? recipes : new[]
            {
                Recipe(1, IronOre, 1, IronIngot, 1), Recipe(2, IronOre, 1, Magnet, 1), Recipe(3, CopperOre, 1, CopperIngot, 1),
                Recipe(4, Stone, 1, StoneBrick, 1), Recipe(5, IronIngot, 3, Steel, 1), Recipe(6, Stone, 2, Glass, 1),
                Recipe(7, Coal, 2, Graphite, 1),
            });
            StorageComponent.itemStackCount = new int[2000];
            foreach (int id in ids) StorageComponent.itemStackCount[id] = 100;
        }

        public static RecipeProto Recipe(int id, int input, int inputCount, int output, int outputCount, int time = 60, ERecipeType type = ERecipeType.Smelt)
        {
            return new RecipeProto
            {
                ID = id, Type = type, TimeSpend = time,
                Items = new[] { input }, ItemCounts = new[] { inputCount },
                Results = new[] { output }, ResultCounts = new[] { outputCount },
            };
        }

        /// <summary>
        /// A save with every recipe unlocked and a player whose bag holds the given stacks (ID, count,
        /// inc) and four empty cells, a 100 MJ mecha at speed 1 and a factory with statistics; then
        /// the game begins.
        /// </summary>
        public void Begin(params (int id, int count, int inc)[] stacks)
        {
            if (LDB.recipes == null) LoadTables();
            var bag = new StorageComponent(stacks.Length + 4);
            for (int i = 0; i < stacks.Length; i++)
            {
                bag.grids[i] = new StorageComponent.GRID { itemId = stacks[i].id, count = stacks[i].count, inc = stacks[i].inc };
            }
            GameMain.mainPlayer = new Player
            {
                package = bag,
                mecha = new Mecha { coreEnergy = 100e6, coreEnergyCap = 100e6 },
                factory = new PlanetFactory(),
            };
            GameMain.history = new GameHistoryData();
            GameMain.history.recipeUnlocked.UnionWith(LDB.recipes.dataArray.Select(r => r.ID));
            GameMain.statistics = new GameStatData
            {
                production = new ProductionStatistics
                {
                    factoryStatPool = new[] { new FactoryProductionStat { productRegister = new int[2000], consumeRegister = new int[2000] } },
                },
            };
            GameMain.Begin();
        }

        public void Tick(int count = 1)
        {
            for (int i = 0; i < count; i++) Player.GameTick(++_time);
        }

        public string[] Frame() => EngineHost.RunFrame(Plugin).ToArray();

        public void Dispose()
        {
            EngineHost.Send(Plugin, "OnDestroy");
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(_folder, true);
        }
    }
}
