/*
 * Runs bag smelting for the main player: each player tick advances a counter, and at the
 * configured interval a scan walks the catalog's ore groups from a rotating start. For each group
 * the configured product is resolved to an unlocked option, then whole batches are taken from the
 * bag, products are added with scaled inc and energy is charged. This repeats until the batch cap,
 * the ore, bag space or the 20% energy reserve stops it. A failed add is rolled back so ore is not
 * lost. Results go to telemetry, planet statistics and pickup popups; ResetForSaveChange clears
 * all cross-scan state.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using UnityEngine;

namespace AutoSmeltInBag
{
    /// <summary>
    /// 背包自动熔炼引擎（带 20% 低电量休眠锁）
    /// </summary>
    public sealed class AutoSmeltEngine
    {
        /// <summary>
        /// 20% 低电量休眠阈值
        /// </summary>
        public const double LowEnergyReserveRatio = 0.20;

        private readonly AutoSmeltConfig _config;
        private readonly SmeltRecipeCatalog _catalog;
        private readonly SmeltTelemetry _telemetry;
        private readonly ManualLogSource _logger;

        // 扫描状态
        private readonly Stopwatch _stopwatch = new Stopwatch();
        /// <summary>
        /// Ticks since the last scan; reset to zero whenever a scan runs and on save change.
        /// </summary>
        private int _tickCounter;
        /// <summary>
        /// Advances by one per scan, modulo the group count, so the starting group rotates and one
        /// ore cannot always use up the batch cap first.
        /// </summary>
        private int _oreRotationOffset;

        // 跨 Tick 低电量休眠锁记忆状态
        private bool _wasLowEnergyLocked;

        // 统计收集字典
        private readonly Dictionary<int, int> _scanPopupCounts = new Dictionary<int, int>();
        /// <summary>
        /// Per-group totals collected during a scan and logged once all groups are done.
        /// </summary>
        private readonly List<OreBatchSummary> _scanSummaries = new List<OreBatchSummary>(8);
        /// <summary>
        /// Keys of the form ore:missing-&gt;used; each distinct fallback logs once until the next
        /// save change, except on manual steps.
        /// </summary>
        private readonly HashSet<string> _loggedFallbacks = new HashSet<string>();
        /// <summary>
        /// Ores whose last attempt hit a full bag; the full-bag message logs only when an ore
        /// enters this set.
        /// </summary>
        private readonly HashSet<int> _loggedFullBagOres = new HashSet<int>();

        public AutoSmeltConfig Config => _config;
        public SmeltRecipeCatalog Catalog => _catalog;
        public SmeltTelemetry Telemetry => _telemetry;

        public bool DebugMockUnlockAllBranches
        {
            get { return false; }
            set { }
        }

        public AutoSmeltEngine(AutoSmeltConfig config, SmeltRecipeCatalog catalog, SmeltTelemetry telemetry, ManualLogSource logger)
        {
            _config = config;
            _catalog = catalog;
            _telemetry = telemetry;
            _logger = logger;
        }

        /// <summary>
        /// Returns at once when already built. Config targets are bound only after a successful
        /// build; a failed build binds nothing and a later call retries.
        /// </summary>
        public void EnsureCatalogInitialized()
        {
            if (_catalog.IsInitialized)
            {
                return;
            }

            if (_catalog.BuildFromLdb(_logger))
            {
                _config.BindCatalogTargets(_catalog);
                _telemetry.AddLog("系统", $"已从 LDB 动态加载 {_catalog.Groups.Count} 类矿石冶炼配方");
            }
        }

        /// <summary>
        /// Clears every piece of cross-scan state but keeps the built catalog and config bindings.
        /// A null or empty reason adds no log line.
        /// </summary>
        public void ResetForSaveChange(string reason)
        {
            _tickCounter = 0;
            _oreRotationOffset = 0;
            _wasLowEnergyLocked = false;
            _loggedFallbacks.Clear();
            _loggedFullBagOres.Clear();
            _telemetry.ResetSessionTelemetry();
            if (!string.IsNullOrEmpty(reason))
            {
                _telemetry.AddLog("系统", reason);
            }
        }

        /// <summary>
        /// DSP Player.GameTick 钩子入口
        /// </summary>
        public void OnPlayerGameTick(Player player, long time)
        {
            // No game running, paused or ended: neither the counter nor a scan advances.
            if (player == null || !GameMain.isRunning || GameMain.isPaused || GameMain.isEnded)
            {
                return;
            }

            // 仅对主玩家执行
            if (player != GameMain.mainPlayer)
            {
                return;
            }

            // Retries the build here in case the load hooks ran before game data was ready;
            // without a catalog nothing is scanned.
            if (!_catalog.IsInitialized)
            {
                EnsureCatalogInitialized();
                if (!_catalog.IsInitialized)
                {
                    return;
                }
            }

            // Published before the enable check so the panel shows the held item even while
            // smelting is switched off.
            _telemetry.InhandItemId = player.inhandItemId;
            _telemetry.IsInhandProtected = player.inhandItemId > 0;

            if (!_config.Enabled.Value)
            {
                _telemetry.LastSkipReason = "总开关已关闭";
                return;
            }

            // Clamped to 1..120; with an interval of 5 the counter reaches 5 on every fifth tick,
            // resets to zero and a scan runs.
            int interval = Mathf.Clamp(_config.ScanIntervalTicks.Value, 1, 120);
            _tickCounter++;
            if (_tickCounter < interval)
            {
                return;
            }
            _tickCounter = 0;

            ExecuteScan(player, isManualStep: false);
        }

        /// <summary>
        /// One pass over all groups. isManualStep forces logs that are otherwise deduplicated
        /// (fallback, low energy, full bag) and adds a debug line when nothing converts. The
        /// finally block times the whole pass, including early returns and exceptions.
        /// </summary>
        private void ExecuteScan(Player player, bool isManualStep)
        {
            _stopwatch.Restart();
            _scanPopupCounts.Clear();
            _scanSummaries.Clear();

            try
            {
                if (player == null || !player.isAlive || player.package == null || player.mecha == null)
                {
                    _telemetry.LastSkipReason = "玩家未存活或背包不可用";
                    _telemetry.LastBatchesExecuted = 0;
                    return;
                }

                _telemetry.InhandItemId = player.inhandItemId;
                // Anything held on the cursor stops the scan before the bag is touched.
                if (player.inhandItemId > 0)
                {
                    _telemetry.IsInhandProtected = true;
                    _telemetry.LastSkipReason = $"抓物保护中 (ItemID={player.inhandItemId})";
                    _telemetry.LastBatchesExecuted = 0;
                    if (isManualStep)
                    {
                        _telemetry.AddLog("保护", $"鼠标正抓持物品 {SmeltRecipeCatalog.GetItemName(player.inhandItemId)}，跳过本次扫描");
                    }
                    return;
                }
                _telemetry.IsInhandProtected = false;

                StorageComponent package = player.package;
                Mecha mecha = player.mecha;
                GameHistoryData history = GameMain.history;

                // 解析每 Tick 熔炼批次上限（按机甲复制速度倍率）
                int baseBatches = _config.BaseBatchesPerTick.Value;
                float replicateMul = mecha.replicateSpeed;
                // Cap scales with the mecha's replicate speed and never drops below one: base 2 at
                // speed 1.5 gives 3; base 1 at speed 0.4 rounds to 0 and is raised to 1.
                int maxBatches = Mathf.Max(1, Mathf.RoundToInt(baseBatches * replicateMul));
                _telemetry.LastMaxBatchesCap = maxBatches;

                // 判定电力预算
                bool useEnergy = _config.UseMechaEnergy.Value;
                // Reserve is 20% of capacity: a 100 MJ core keeps 20 MJ untouched.
                double lowEnergyThreshold = mecha.coreEnergyCap * LowEnergyReserveRatio;
                bool mockUnlock = DebugMockUnlockAllBranches;

                int groupCount = _catalog.Groups.Count;
                if (groupCount == 0)
                {
                    _telemetry.LastSkipReason = "无可用冶炼配方";
                    _telemetry.LastBatchesExecuted = 0;
                    return;
                }

                int executedBatches = 0;
                int activeFallbackCount = 0;
                bool encounteredLowEnergyLock = false;

                // With 3 groups, successive scans start at groups 0, 1, 2, 0 and so on.
                int startOffset = _oreRotationOffset % groupCount;
                _oreRotationOffset = (_oreRotationOffset + 1) % groupCount;

                for (int step = 0; step < groupCount; step++)
                {
                    OreSmeltGroup group = _catalog.Groups[(startOffset + step) % groupCount];

                    int configuredOut = _config.GetConfiguredTargetOutput(group);
                    // Configured option if unlocked, else the first unlocked option in the group,
                    // else null; null skips the group this scan.
                    SmeltOption option = _catalog.ResolveEffectiveOption(group, configuredOut, history, mockUnlock, out bool usedFallback, out int missingOut);

                    if (usedFallback)
                    {
                        activeFallbackCount++;
                        string targetName = option != null ? option.OutputName : "暂停";
                        // The used output is part of the key, so the same missing target logs
                        // again if the fallback later moves to another option.
                        string dedupKey = $"{group.OreItemId}:{missingOut}->{option?.OutputItemId ?? 0}";
                        if (_loggedFallbacks.Add(dedupKey) || isManualStep)
                        {
                            _telemetry.AddLog("降级", $"{group.OreName} 目标[{SmeltRecipeCatalog.GetItemName(missingOut)}]未解锁，内存回退至[{targetName}]");
                        }
                    }

                    // Fallback accounting above runs for every group even after the cap is
                    // reached, so the fallback count covers all groups.
                    if (option == null || executedBatches >= maxBatches)
                    {
                        continue;
                    }

                    int oreConsumedForGroup = 0;
                    int outputProducedForGroup = 0;
                    int takenIncForGroup = 0;
                    int outputIncForGroup = 0;
                    double usedEnergyForGroup = 0.0;

                    // Each iteration is one batch; it ends on the cap, too little ore, the energy
                    // reserve, a full bag or a failed transfer.
                    while (executedBatches < maxBatches)
                    {
                        // Counts ore across the whole bag, so one batch can draw from several
                        // stacks.
                        int oreInInv = package.GetItemCount(option.OreItemId);
                        if (oreInInv < option.InputCount)
                        {
                            break; // 矿石耗尽
                        }

                        // 低电量 20% 休眠锁防线
                        if (useEnergy)
                        {
                            double nextBatchEnergy = option.EnergyCostJoules;
                            // Checks the level after this batch: at 21 MJ with a 20 MJ reserve and
                            // a 2 MJ batch, 19 MJ falls below the reserve and the batch is
                            // refused.
                            if ((mecha.coreEnergy - nextBatchEnergy) < lowEnergyThreshold)
                            {
                                encounteredLowEnergyLock = true;

                                // 只在跨 Tick "从正常切入低电" 时打一次日志，避免逐帧刷屏
                                if (_wasLowEnergyLocked && !isManualStep)
                                {
                                    // Already locked at the end of the previous scan, so stop
                                    // without logging; a newly entered lock falls through and
                                    // logs.
                                    break;
                                }

                                // A zero-capacity core shows 0% instead of dividing by zero.
                                double currentEnergyPct = mecha.coreEnergyCap > 0 ? (mecha.coreEnergy / mecha.coreEnergyCap * 100.0) : 0.0;
                                _telemetry.AddLog("低电", $"电量 {currentEnergyPct:F1}% 触发20%安全锁，拦截 {group.OreName}->{option.OutputName} (需 {nextBatchEnergy / 1000000.0:F2} MJ)");
                                break;
                            }
                        }

                        // 1. 背包空间检查（至少放得下一批产物）
                        if (!HasSpaceAfterConsuming(package, option.OreItemId, option.InputCount, option.OutputItemId, option.OutputCount))
                        {
                            // Add returns false when this ore already logged a full bag, so
                            // repeats stop silently unless this is a manual step.
                            if (!_loggedFullBagOres.Add(option.OreItemId) && !isManualStep)
                            {
                                break;
                            }
                            _telemetry.AddLog("满包", $"背包空间不足，跳过 {option.InputCount}x{group.OreName} -> {option.OutputCount}x{option.OutputName}");
                            break;
                        }
                        // A passing space check re-arms the full-bag message for this ore.
                        _loggedFullBagOres.Remove(option.OreItemId);

                        // 2. 从背包尾部取出矿石，记录取出数量与其 inc
                        int taken = option.OreItemId;
                        int takenCount = option.InputCount;
                        package.TakeTailItems(ref taken, ref takenCount, out int takenInc, false);
                        // A short take is returned to the bag with its inc so no ore is lost.
                        if (takenCount < option.InputCount)
                        {
                            // 剩余不足一批：把已取出的塞回
                            if (takenCount > 0)
                            {
                                package.AddItemStacked(option.OreItemId, takenCount, takenInc, out _);
                            }
                            break;
                        }

                        // 3. 等比继承 inc 给产物
                        int allottedInc = ComputeInheritedInc(takenInc, option.InputCount, option.OutputCount);

                        // 4. 放入产物成品；失败时先回退已入包产物，再退还矿石
                        // Return value is the count actually stored; anything below a full batch
                        // triggers the rollback.
                        int producedCount = package.AddItemStacked(option.OutputItemId, option.OutputCount, allottedInc, out _);
                        if (producedCount < option.OutputCount)
                        {
                            // Products already stored are taken back before the ore is returned,
                            // so a failed batch gives back everything it took.
                            if (producedCount > 0)
                            {
                                int rmvProduct = option.OutputItemId;
                                int rmvProductBackCount = producedCount;
                                package.TakeTailItems(ref rmvProduct, ref rmvProductBackCount, out _, false);
                            }

                            package.AddItemStacked(option.OreItemId, takenCount, takenInc, out _);

                            _telemetry.AddLog("回滚", $"放入 {option.OutputName} 仅成功 {producedCount}/{option.OutputCount}，已完整退回 {takenCount}x{group.OreName} (inc={takenInc})");
                            break;
                        }

                        // 5. 成功：扣除电力并记入星球生产统计
                        if (useEnergy)
                        {
                            // Charged only after both transfers succeed, so a rolled-back batch
                            // costs no energy.
                            mecha.UseEnergy(option.EnergyCostJoules);
                            usedEnergyForGroup += option.EnergyCostJoules;
                        }

                        // Records into the planet the player is on; without a factory nothing is
                        // recorded.
                        if (_config.RecordPlanetStatistics.Value)
                        {
                            RecordPlanetStats(player, option.OreItemId, option.InputCount, option.OutputItemId, option.OutputCount);
                        }

                        oreConsumedForGroup += option.InputCount;
                        outputProducedForGroup += option.OutputCount;
                        takenIncForGroup += takenInc;
                        outputIncForGroup += allottedInc;
                        executedBatches++;
                        _telemetry.TotalBatchesSmelted++;

                        // 收集弹窗计数
                        if (_config.ShowPopupTip.Value)
                        {
                            // Summed per product across all groups, so each product gets one popup
                            // per scan.
                            if (_scanPopupCounts.TryGetValue(option.OutputItemId, out int oldCount))
                            {
                                _scanPopupCounts[option.OutputItemId] = oldCount + option.OutputCount;
                            }
                            else
                            {
                                _scanPopupCounts[option.OutputItemId] = option.OutputCount;
                            }
                        }
                    }

                    // Groups that produced nothing add no summary line.
                    if (outputProducedForGroup > 0)
                    {
                        _scanSummaries.Add(new OreBatchSummary
                        {
                            OreItemId = option.OreItemId,
                            OutputItemId = option.OutputItemId,
                            ConsumedCount = oreConsumedForGroup,
                            ProducedCount = outputProducedForGroup,
                            TakenInc = takenIncForGroup,
                            OutputInc = outputIncForGroup,
                            EnergyUsedJoules = usedEnergyForGroup
                        });
                    }
                }

                // 触发 DSP 原生右下角进包弹窗动画
                if (_config.ShowPopupTip.Value && _scanPopupCounts.Count > 0)
                {
                    foreach (KeyValuePair<int, int> kv in _scanPopupCounts)
                    {
                        if (kv.Value > 0)
                        {
                            UIItemup.Up(kv.Key, kv.Value);
                        }
                    }
                }

                // 输出本轮摘要日志
                for (int i = 0; i < _scanSummaries.Count; i++)
                {
                    OreBatchSummary sum = _scanSummaries[i];
                    // The inc part is shown only when some inc moved.
                    string incStr = sum.TakenInc > 0 || sum.OutputInc > 0 ? $", inc {sum.TakenInc}->{sum.OutputInc}" : string.Empty;
                    string energyStr = useEnergy ? $", -{sum.EnergyUsedJoules / 1000000.0:F2} MJ" : ", 免费";
                    _telemetry.AddLog("熔炼", $"{sum.ConsumedCount}x{SmeltRecipeCatalog.GetItemName(sum.OreItemId)} -> {sum.ProducedCount}x{SmeltRecipeCatalog.GetItemName(sum.OutputItemId)}{incStr}{energyStr}");
                }

                // 低电检测与遥测汇总
                bool lowEnergyLocked = useEnergy && (encounteredLowEnergyLock || mecha.coreEnergy <= lowEnergyThreshold);
                _telemetry.IsLowEnergyLocked = lowEnergyLocked;
                _wasLowEnergyLocked = lowEnergyLocked;
                _telemetry.ActiveFallbackCount = activeFallbackCount;
                _telemetry.LastBatchesExecuted = executedBatches;

                if (executedBatches > 0)
                {
                    _telemetry.LastSkipReason = $"本轮完成 {executedBatches}/{maxBatches} 批";
                }
                else if (lowEnergyLocked)
                {
                    _telemetry.LastSkipReason = "20% 低电量休眠锁拦截";
                }
                else
                {
                    _telemetry.LastSkipReason = isManualStep ? "单步扫描无可执行矿石" : "空闲 (无可熔炼矿石)";
                    if (isManualStep && !encounteredLowEnergyLock)
                    {
                        _telemetry.AddLog("调试", "单步扫描完成：当前背包无可转换的已启用矿石");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Logged in full and summarised in telemetry; nothing is rethrown, so the game
                // tick continues.
                _logger.LogError($"[Engine] Exception during ExecuteScan: {ex}");
                _telemetry.AddLog("异常", ex.Message);
                _telemetry.LastSkipReason = "执行异常";
            }
            finally
            {
                _stopwatch.Stop();
                // Stopwatch ticks converted to microseconds through its frequency.
                _telemetry.LastScanMicroseconds = _stopwatch.ElapsedTicks * 1000000.0 / Stopwatch.Frequency;
            }
        }

        /// <summary>
        /// 以整数比例继承 inc：floor(takenInc * outputCount / inputCount)，再夹紧在成品上限 outputCount*4 内。
        /// </summary>
        public static int ComputeInheritedInc(int takenInc, int inputCount, int outputCount)
        {
            // Nonpositive inputs give zero, which also keeps the divisor nonzero.
            if (takenInc <= 0 || inputCount <= 0 || outputCount <= 0)
            {
                return 0;
            }

            // Multiplied in 64 bits before dividing; 5 inc from 2 ore into 1 product gives
            // floor(5*1/2) = 2.
            long scaled = (long)takenInc * outputCount / inputCount;
            // 12 inc from 1 ore into 1 product scales to 12 and is clamped to 4.
            int cap = outputCount * 4; // 成品增幅上限
            if (scaled > cap)
            {
                return cap;
            }
            return (int)scaled;
        }

        /// <summary>
        /// Estimates whether one batch's products fit once its ore is gone: first the cells the ore
        /// would fully empty, then free room in existing product cells and empty cells. False on an
        /// unusable bag, nonpositive counts or too little ore.
        /// </summary>
        public static bool HasSpaceAfterConsuming(StorageComponent pkg, int oreId, int inputCount, int outputId, int outputCount)
        {
            if (pkg == null || pkg.grids == null || pkg.size <= 0)
            {
                return false;
            }
            if (inputCount <= 0 || outputCount <= 0)
            {
                return false;
            }

            // Smaller of declared size and array length, so a mismatch cannot index past the
            // array.
            int realSize = Mathf.Min(pkg.size, pkg.grids.Length);
            int outputStack = GetItemStackSize(outputId);

            // 1. 矿石消耗掉后腾出的无筛选空闲格
            int oreToSubtract = inputCount;
            int freedEmptyCells = 0;
            // Walks backward from the last cell; a cell counts as freed only if its whole stack is
            // consumed and it has no filter. A partly consumed cell ends the demand with nothing
            // freed.
            for (int i = realSize - 1; i >= 0 && oreToSubtract > 0; i--)
            {
                StorageComponent.GRID g = pkg.grids[i];
                if (g.itemId == oreId && g.count > 0)
                {
                    if (g.count <= oreToSubtract)
                    {
                        oreToSubtract -= g.count;
                        if (g.filter == 0)
                        {
                            freedEmptyCells++;
                        }
                    }
                    else
                    {
                        oreToSubtract = 0;
                    }
                }
            }

            if (oreToSubtract > 0)
            {
                return false; // 矿石数量不足
            }

            // One freed cell with a stack size of 50 already fits a 1-item output.
            long spaceForOutput = (long)freedEmptyCells * outputStack;
            if (spaceForOutput >= outputCount)
            {
                return true;
            }

            // 2. 叠加包内 同ID 未满格 与 完全空格 的余量
            for (int i = 0; i < realSize; i++)
            {
                StorageComponent.GRID g = pkg.grids[i];
                if (g.itemId == outputId)
                {
                    // The cell's own stack size wins; zero falls back to the item default.
                    int gridStack = g.stackSize > 0 ? g.stackSize : outputStack;
                    int freeSpace = gridStack - g.count;
                    if (freeSpace > 0)
                    {
                        spaceForOutput += freeSpace;
                        if (spaceForOutput >= outputCount)
                        {
                            return true;
                        }
                    }
                }
                else if (g.itemId == 0)
                {
                    // Empty cells qualify only if unfiltered or filtered to the product. Cells
                    // freed in the first pass still hold ore here, so they are not counted twice.
                    if (g.filter == 0 || g.filter == outputId)
                    {
                        spaceForOutput += outputStack;
                        if (spaceForOutput >= outputCount)
                        {
                            return true;
                        }
                    }
                }
            }

            return spaceForOutput >= outputCount;
        }

        /// <summary>
        /// Storage table first, then the item's proto, then 100 when neither gives a positive
        /// value.
        /// </summary>
        private static int GetItemStackSize(int itemId)
        {
            if (itemId > 0 && StorageComponent.itemStackCount != null && itemId < StorageComponent.itemStackCount.Length)
            {
                int stackSize = StorageComponent.itemStackCount[itemId];
                if (stackSize > 0)
                {
                    return stackSize;
                }
            }
            ItemProto item = LDB.items?.Select(itemId);
            if (item != null && item.StackSize > 0)
            {
                return item.StackSize;
            }
            return 100;
        }

        private static void RecordPlanetStats(Player player, int oreId, int consumedCount, int outputId, int producedCount)
        {
            PlanetFactory factory = player.factory;
            if (factory == null)
            {
                return;
            }

            // 记入当前星球的 factoryStatPool[factory.index]
            FactoryProductionStat[] pools = GameMain.statistics?.production?.factoryStatPool;
            // Bounds checks on the pool and both registers turn missing or short arrays into a
            // no-op.
            if (pools != null && factory.index >= 0 && factory.index < pools.Length)
            {
                FactoryProductionStat planetStat = pools[factory.index];
                if (planetStat != null)
                {
                    if (planetStat.consumeRegister != null && oreId >= 0 && oreId < planetStat.consumeRegister.Length)
                    {
                        planetStat.consumeRegister[oreId] += consumedCount;
                    }
                    if (planetStat.productRegister != null && outputId >= 0 && outputId < planetStat.productRegister.Length)
                    {
                        planetStat.productRegister[outputId] += producedCount;
                    }
                }
            }
        }

        /// <summary>
        /// Per-group totals for one scan, read only by the summary log.
        /// </summary>
        private struct OreBatchSummary
        {
            public int OreItemId;
            public int OutputItemId;
            public int ConsumedCount;
            public int ProducedCount;
            public int TakenInc;
            public int OutputInc;
            public double EnergyUsedJoules;
        }
    }
}
