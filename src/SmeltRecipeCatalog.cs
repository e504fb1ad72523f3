/*
 * Builds, from the game's item and recipe tables, the ore groups and their smelt options, and
 * resolves which option a group actually uses. BuildFromLdb makes a group for each listed ore
 * found in the tables. It then adds every one-input, one-output smelt recipe fed by that ore,
 * sorts by recipe ID, appends a combined iron-ore-to-steel route and drops groups with no options.
 * At scan time ResolveEffectiveOption checks unlocks against game history and falls back to the
 * first unlocked option.
 */
using System.Collections.Generic;
using BepInEx.Logging;

namespace AutoSmeltInBag
{
    public sealed class SmeltRecipeCatalog
    {
        /// <summary>
        /// Option cost is recipe time times this value, so a 60-tick recipe costs 360,000 J (0.36
        /// MJ).
        /// </summary>
        public const double ArcSmelterJoulesPerTick = 6000.0;

        /// <summary>
        /// Order here fixes group order and so the engine's scan rotation; ConfigKey and
        /// DefaultEnabled are copied onto each group.
        /// </summary>
        private static readonly OreSpec[] TargetOres = new[]
        {
            new OreSpec { ItemId = IronOreId,          ConfigKey = "Target_1001_IronOre",       DefaultEnabled = true },
            new OreSpec { ItemId = CopperOreId,        ConfigKey = "Target_1002_CopperOre",     DefaultEnabled = true },
            new OreSpec { ItemId = SiliconOreId,       ConfigKey = "Target_1003_SiliconOre",    DefaultEnabled = true },
            new OreSpec { ItemId = TitaniumOreId,      ConfigKey = "Target_1004_TitaniumOre",   DefaultEnabled = true },
            new OreSpec { ItemId = StoneId,            ConfigKey = "Target_1005_Stone",         DefaultEnabled = true },
            new OreSpec { ItemId = CoalId,             ConfigKey = "Target_1006_Coal",          DefaultEnabled = false },
            new OreSpec { ItemId = KimberliteOreId,    ConfigKey = "Target_1012_Kimberlite",    DefaultEnabled = false },
            new OreSpec { ItemId = FractalSiliconId,   ConfigKey = "Target_1013_FractalSilicon", DefaultEnabled = false },
        };

        public const int IronOreId = 1001;
        public const int CopperOreId = 1002;
        public const int SiliconOreId = 1003;
        public const int TitaniumOreId = 1004;
        public const int StoneId = 1005;
        public const int CoalId = 1006;
        public const int KimberliteOreId = 1012;
        public const int FractalSiliconId = 1013;

        public const int IronIngotId = 1101;
        public const int SteelId = 1103;

        /// <summary>
        /// The list keeps scan order; the dictionary indexes the same groups by ore ID and is kept
        /// in step on every add and removal.
        /// </summary>
        private readonly List<OreSmeltGroup> _groups = new List<OreSmeltGroup>();
        private readonly Dictionary<int, OreSmeltGroup> _groupsByOreId = new Dictionary<int, OreSmeltGroup>();

        public bool IsInitialized { get; private set; }
        public IReadOnlyList<OreSmeltGroup> Groups => _groups;

        /// <summary>
        /// Nonpositive IDs get the pause label; failed lookups, exceptions included, yield an Item#
        /// label with the ID.
        /// </summary>
        public static string GetItemName(int itemId)
        {
            if (itemId <= 0)
            {
                return "暂停";
            }
            try
            {
                ItemProto item = LDB.items?.Select(itemId);
                if (item != null && !string.IsNullOrEmpty(item.name))
                {
                    return item.name;
                }
            }
            catch
            {
            }
            return $"Item#{itemId}";
        }

        public bool TryGetGroup(int oreItemId, out OreSmeltGroup group)
        {
            return _groupsByOreId.TryGetValue(oreItemId, out group);
        }

        /// <summary>
        /// 从 DSP LDB 动态构建矿石 -> 成品 冶炼选项列表
        /// </summary>
        public bool BuildFromLdb(ManualLogSource logger)
        {
            // Returns before clearing anything when tables are not loaded, so existing groups stay
            // intact.
            if (LDB.recipes == null || LDB.recipes.dataArray == null || LDB.items == null)
            {
                return false;
            }

            _groups.Clear();
            _groupsByOreId.Clear();

            // 1. 初始化八类目标矿物分组
            for (int i = 0; i < TargetOres.Length; i++)
            {
                OreSpec spec = TargetOres[i];
                // Ores missing from the table are logged and get no group.
                ItemProto oreItem = LDB.items.Select(spec.ItemId);
                if (oreItem == null)
                {
                    logger?.LogWarning($"[Catalog] Target ore ID {spec.ItemId} ({spec.ConfigKey}) not found in LDB.items, skipping.");
                    continue;
                }

                OreSmeltGroup group = new OreSmeltGroup
                {
                    OreItemId = spec.ItemId,
                    ConfigKey = spec.ConfigKey,
                    DefaultEnabled = spec.DefaultEnabled,
                };
                _groups.Add(group);
                _groupsByOreId[spec.ItemId] = group;

                logger?.LogInfo($"[Catalog] Verified Ore {spec.ItemId}: {oreItem.name} (DefaultEnabled={spec.DefaultEnabled})");
            }

            // 2. 遍历冶炼配方构建直熔选项
            RecipeProto ironToIngotRecipe = null;
            RecipeProto ingotToSteelRecipe = null;

            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                // Only smelt recipes with exactly one input and one output qualify, since an
                // option holds a single ore and product.
                if (recipe == null || recipe.Type != ERecipeType.Smelt)
                {
                    continue;
                }

                if (recipe.Items == null || recipe.Items.Length != 1 ||
                    recipe.ItemCounts == null || recipe.ItemCounts.Length != 1 ||
                    recipe.Results == null || recipe.Results.Length != 1 ||
                    recipe.ResultCounts == null || recipe.ResultCounts.Length != 1)
                {
                    continue;
                }

                int inputId = recipe.Items[0];
                int inputCount = recipe.ItemCounts[0];
                int outputId = recipe.Results[0];
                int outputCount = recipe.ResultCounts[0];

                // Rejects nonpositive counts and recipes whose output equals their input.
                if (inputCount <= 0 || outputCount <= 0 || outputId <= 0 || inputId == outputId)
                {
                    continue;
                }

                // 捕获铁矿/铁锭/钢配方以生成虚拟直通路线
                if (inputId == IronOreId && outputId == IronIngotId && ironToIngotRecipe == null)
                {
                    ironToIngotRecipe = recipe;
                }
                else if (inputId == IronIngotId && outputId == SteelId && ingotToSteelRecipe == null)
                {
                    ingotToSteelRecipe = recipe;
                }

                if (_groupsByOreId.TryGetValue(inputId, out OreSmeltGroup group))
                {
                    // 去重检查（同输入同产出只保留第一条配方）
                    bool isDuplicate = false;
                    // First recipe in table order wins for each product; later ones with the same
                    // product are dropped.
                    for (int i = 0; i < group.Options.Count; i++)
                    {
                        if (group.Options[i].OutputItemId == outputId)
                        {
                            isDuplicate = true;
                            break;
                        }
                    }

                    if (!isDuplicate)
                    {
                        SmeltOption option = new SmeltOption
                        {
                            OreItemId = inputId,
                            OutputItemId = outputId,
                            InputCount = inputCount,
                            OutputCount = outputCount,
                            TimeSpendTicks = recipe.TimeSpend,
                            EnergyCostJoules = recipe.TimeSpend * ArcSmelterJoulesPerTick,
                            RequiredRecipeIds = new[] { recipe.ID },
                            PrimaryRecipeId = recipe.ID,
                            IsVirtualDirect = false,
                        };
                        group.Options.Add(option);
                    }
                }
            }

            // 3. 为每组 Option 按照 RecipeID 排序
            for (int i = 0; i < _groups.Count; i++)
            {
                OreSmeltGroup group = _groups[i];
                // Recipe-ID order is the fallback search order.
                group.Options.Sort((a, b) => a.PrimaryRecipeId.CompareTo(b.PrimaryRecipeId));
                if (group.Options.Count > 0)
                {
                    group.DefaultPrimaryOutputId = group.Options[0].OutputItemId;
                }
            }

            // 4. 注入 铁矿 (1001) -> 钢 (1103) 虚拟直通选项
            if (_groupsByOreId.TryGetValue(IronOreId, out OreSmeltGroup ironOreGroup) &&
                ironToIngotRecipe != null && ingotToSteelRecipe != null)
            {
                int inputIngotNeeded = ingotToSteelRecipe.ItemCounts[0];
                int outputIngotProduced = ironToIngotRecipe.ResultCounts[0];
                if (outputIngotProduced > 0 && inputIngotNeeded > 0)
                {
                    // Ceiling division: enough ingot batches to cover one steel batch. If steel
                    // needs 3 ingots and an ingot batch gives 1, batches is 3; at 2 per batch it
                    // is 2.
                    int batches = (inputIngotNeeded + outputIngotProduced - 1) / outputIngotProduced;
                    // Ore, time and energy scale with those batches; the option outputs only
                    // steel, so surplus ingots from rounding up never reach the bag.
                    int requiredOreInput = batches * ironToIngotRecipe.ItemCounts[0];
                    int guaranteedSteelOutput = ingotToSteelRecipe.ResultCounts[0];
                    // E.g. 3 ingot batches of 60 ticks plus a 180-tick steel step give 360 ticks,
                    // costing 2.16 MJ.
                    int combinedTime = batches * ironToIngotRecipe.TimeSpend + ingotToSteelRecipe.TimeSpend;

                    SmeltOption virtualOption = new SmeltOption
                    {
                        OreItemId = IronOreId,
                        OutputItemId = SteelId,
                        InputCount = requiredOreInput,
                        OutputCount = guaranteedSteelOutput,
                        TimeSpendTicks = combinedTime,
                        EnergyCostJoules = combinedTime * ArcSmelterJoulesPerTick,
                        RequiredRecipeIds = new[] { ironToIngotRecipe.ID, ingotToSteelRecipe.ID },
                        PrimaryRecipeId = ingotToSteelRecipe.ID,
                        IsVirtualDirect = true,
                    };

                    // Appended after sorting, so it is last and fallback picks it only when every
                    // direct option is locked.
                    ironOreGroup.Options.Add(virtualOption);
                    logger?.LogInfo($"[Catalog] Registered virtual direct recipe: {requiredOreInput}x{GetItemName(IronOreId)} -> " +
                                    $"{guaranteedSteelOutput}x{GetItemName(SteelId)} (Time={combinedTime}t, Energy={virtualOption.EnergyCostJoules / 1000000.0:F2} MJ, " +
                                    $"Requires Recipes [{ironToIngotRecipe.ID}, {ingotToSteelRecipe.ID}])");
                }
            }
            else
            {
                logger?.LogWarning("[Catalog] Could not build virtual direct Iron Ore -> Steel recipe (missing Iron Ingot or Steel recipe in LDB).");
            }

            // 5. 删除没有可用选项的空置目标分组
            for (int i = _groups.Count - 1; i >= 0; i--)
            {
                if (_groups[i].Options.Count == 0)
                {
                    _groupsByOreId.Remove(_groups[i].OreItemId);
                    _groups.RemoveAt(i);
                }
                else
                {
                    OreSmeltGroup group = _groups[i];
                    List<string> optionStrings = new List<string>(group.Options.Count);
                    for (int j = 0; j < group.Options.Count; j++)
                    {
                        SmeltOption opt = group.Options[j];
                        string suffix = opt.IsVirtualDirect ? "[直通]" : $"[R{opt.PrimaryRecipeId}]";
                        optionStrings.Add($"{opt.InputCount}->{opt.OutputCount} {opt.OutputName}{suffix}");
                    }
                    logger?.LogInfo($"[Catalog] {group.OreName}({group.OreItemId}): {string.Join(", ", optionStrings)}");
                }
            }

            // Initialized only with at least one usable group; otherwise the engine keeps retrying
            // the build.
            IsInitialized = _groups.Count > 0;
            return IsInitialized;
        }

        /// <summary>
        /// 检查指定选项所需配方是否全部解锁
        /// </summary>
        public bool IsOptionUnlocked(SmeltOption option, GameHistoryData history, bool mockUnlockAll)
        {
            if (option == null)
            {
                return false;
            }
            // The mock unlock-all flag counts every option as unlocked, even without history.
            if (mockUnlockAll)
            {
                return true;
            }
            // Otherwise missing history or an option without recipe IDs counts as locked.
            if (history == null || option.RequiredRecipeIds == null || option.RequiredRecipeIds.Length == 0)
            {
                return false;
            }
            // Every required recipe must be unlocked; the steel route needs both of its recipes.
            for (int r = 0; r < option.RequiredRecipeIds.Length; r++)
            {
                if (!history.RecipeUnlocked(option.RequiredRecipeIds[r]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 根据玩家配置的目标成品解析实际生效的选项（未解锁时降级）。
        /// </summary>
        public SmeltOption ResolveEffectiveOption(OreSmeltGroup group, int configuredTargetOutputId, GameHistoryData history, bool mockUnlockAll, out bool didFallback, out int missingConfiguredOutputId)
        {
            didFallback = false;
            missingConfiguredOutputId = 0;

            // A nonpositive target means paused: null is returned without reporting a fallback.
            if (group == null || configuredTargetOutputId <= 0)
            {
                return null;
            }

            // 寻找配置的目标产物选项
            for (int i = 0; i < group.Options.Count; i++)
            {
                SmeltOption option = group.Options[i];
                if (option.OutputItemId == configuredTargetOutputId)
                {
                    if (IsOptionUnlocked(option, history, mockUnlockAll))
                    {
                        return option; // 配置项已解锁，使用之
                    }
                    // A locked configured option ends the search; a target absent from the group
                    // also falls through to fallback.
                    break; // 配置项未解锁，准备执行降级
                }
            }

            // 降级搜索：寻找配方 ID 最低且已解锁的选项
            didFallback = true;
            missingConfiguredOutputId = configuredTargetOutputId;

            // Options sit in recipe-ID order with the steel route last, so the lowest-ID unlocked
            // option wins.
            for (int i = 0; i < group.Options.Count; i++)
            {
                SmeltOption option = group.Options[i];
                if (IsOptionUnlocked(option, history, mockUnlockAll))
                {
                    return option;
                }
            }

            return null; // 该类矿石没有任何已解锁的配方
        }

        /// <summary>
        /// One ore entry of the static list, before it is checked against the item table.
        /// </summary>
        private struct OreSpec
        {
            public int ItemId;
            public string ConfigKey;
            public bool DefaultEnabled;
        }
    }
}
