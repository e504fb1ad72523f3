/*
 * Draws an IMGUI window with live smelting state, setting switches, a per-ore target picker and
 * the recent transaction log. OnUpdate must run every frame to toggle visibility on F9. OnGUI
 * draws the window only while it is visible and the panel is enabled in config. Each frame reads
 * fresh values from the engine's Config, Telemetry and Catalog and from the game's main player.
 * Buttons, toggles and sliders write straight into the config entries, and most of them also add a
 * settings line to the telemetry log. Styles are built lazily on the first OnGUI call, because
 * GUI.skin can only be used inside OnGUI.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AutoSmeltInBag
{
    public sealed class AutoSmeltDebugPanel
    {
        /// <summary>
        /// Fixed id passed to GUI.Window; it has to differ from any other window drawn in the same
        /// OnGUI pass.
        /// </summary>
        private const int WindowId = 947201;
        private readonly AutoSmeltEngine _engine;
        /// <summary>
        /// Reused every frame as the target of telemetry.CopyLogs so that drawing does not allocate
        /// a new list each frame; its capacity matches the count in the log header.
        /// </summary>
        private readonly List<TransactionLogEntry> _logBuffer = new List<TransactionLogEntry>(SmeltTelemetry.MaxLogEntries);

        /// <summary>
        /// The position persists between frames, while width and height are overwritten in every
        /// OnGUI call, so only x and y from this initializer actually matter.
        /// </summary>
        private Rect _windowRect = new Rect(36f, 60f, 640f, 700f);
        private Vector2 _oreScrollPos = Vector2.zero;
        private Vector2 _logScrollPos = Vector2.zero;
        private bool _isVisible;
        public bool IsVisible => _isVisible;
        private bool _stylesInitialized;
        private GUIStyle _headerStyle;
        private GUIStyle _sectionStyle;
        private GUIStyle _richLabelStyle;
        private GUIStyle _logLabelStyle;
        private GUIStyle _activeButtonStyle;
        private GUIStyle _normalButtonStyle;

        public AutoSmeltDebugPanel(AutoSmeltEngine engine)
        {
            _engine = engine;
        }

        public void OnUpdate()
        {
            // Disabling the panel in config also hides it, so after it is re-enabled it stays
            // closed until F9 is pressed again.
            if (!_engine.Config.EnableDiagnosticPanel.Value)
            {
                _isVisible = false;
                return;
            }

            if (Input.GetKeyDown(KeyCode.F9))
            {
                _isVisible = !_isVisible;
                if (_isVisible)
                {
                    // Makes sure the catalog is built when the panel opens, because the ore target
                    // list reads it.
                    _engine.EnsureCatalogInitialized();
                }
            }
        }

        public void OnGUI()
        {
            if (!_isVisible || !_engine.Config.EnableDiagnosticPanel.Value)
                return;

            EnsureStyles();

            // Fits the window on screen with a 10-pixel total margin: on an 800x500 screen it
            // becomes Min(640,780)=640 wide and Min(600,480)=480 high.
            _windowRect.width = Mathf.Min(640f, Screen.width - 20f);
            _windowRect.height = Mathf.Min(600f, Screen.height - 20f);
            string title = "AutoSmeltInBag 便携熔炉控制面板 v0.1.0 (F9 显隐)";
            // Keeps the dragged window fully on screen; Max(0, …) keeps the clamp range valid when
            // the screen is smaller than the window.
            _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Mathf.Max(0f, Screen.width - _windowRect.width));
            _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Mathf.Max(0f, Screen.height - _windowRect.height));

            // GUI.Window returns the rect after any drag, so storing it keeps the position the
            // player dragged to.
            _windowRect = GUI.Window(WindowId, _windowRect, DrawWindowContents, title);
        }

        private void EnsureStyles()
        {
            // Styles are copied from GUI.skin only once; later frames reuse them.
            if (_stylesInitialized) return;

            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontStyle = FontStyle.Bold,
                richText = true
            };

            _sectionStyle = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(8, 8, 6, 6),
                margin = new RectOffset(0, 0, 4, 4)
            };

            _richLabelStyle = new GUIStyle(GUI.skin.label)
            {
                richText = true,
                wordWrap = true
            };

            _logLabelStyle = new GUIStyle(GUI.skin.label)
            {
                richText = true,
                fontSize = 12,
                wordWrap = true
            };

            _normalButtonStyle = new GUIStyle(GUI.skin.button)
            {
                richText = true
            };

            _activeButtonStyle = new GUIStyle(GUI.skin.button)
            {
                richText = true,
                fontStyle = FontStyle.Bold
            };

            _stylesInitialized = true;
        }

        /// <summary>
        /// Window callback run by GUI.Window. Player, mecha and package can be null, and every use
        /// below falls back to zero, 1.0 or an idle label in that case.
        /// </summary>
        private void DrawWindowContents(int id)
        {
            var player = GameMain.mainPlayer;
            var mecha = player?.mecha;
            var package = player?.package;
            var history = GameMain.history;
            var telemetry = _engine.Telemetry;
            var config = _engine.Config;

            // ==========================================
            // 块 1: 实时状态探针 (Live State Probe)
            // ==========================================
            GUILayout.BeginVertical(_sectionStyle);
            GUILayout.Label("<color=#7FD4FF>【1. 实时状态探针】</color>", _headerStyle);

            // The labels show MJ, so raw core energy is divided by 1,000,000; the percent is
            // computed only when coreEnergyCap > 0, which avoids a division by zero.
            double mechaEnergy = mecha != null ? mecha.coreEnergy / 1000000.0 : 0.0;
            double mechaEnergyCap = mecha != null ? mecha.coreEnergyCap / 1000000.0 : 0.0;
            double mechaEnergyPercent = (mecha != null && mecha.coreEnergyCap > 0) ? (mecha.coreEnergy / mecha.coreEnergyCap) * 100.0 : 0.0;

            string lockStateText;
            // Free mode is checked first, so a low-energy lock flag left in telemetry is not shown
            // while the mecha is not being charged.
            if (!config.UseMechaEnergy.Value)
            {
                lockStateText = "<color=#AAAAAA>已绕过 (免费模式)</color>";
            }
            else if (telemetry.IsLowEnergyLocked)
            {
                lockStateText = "<color=#FF6B6B>已触发 20% 低电休眠锁</color>";
            }
            else
            {
                lockStateText = "<color=#66FF99>正常供电</color>";
            }

            // A nonzero inhandItemId is shown, with its item name, as the held-item protection
            // state; 0 is shown as idle.
            int inhandId = player != null ? player.inhandItemId : 0;
            string inhandText = inhandId > 0 ? $"<color=#FFCC44>保护触发 (ItemID={inhandId}: {SmeltRecipeCatalog.GetItemName(inhandId)})</color>" : "<color=#66FF99>空闲 (0)</color>";

            float currentSpeed = mecha != null ? mecha.replicateSpeed : 1.0f;
            // Same formula as the BaseBatchesPerTick description: base 4 at speed 1.5 gives
            // RoundToInt(6.0)=6, and base 1 at speed 0.3 rounds to 0 but Max raises it to 1.
            int effectiveMaxBatches = Mathf.Max(1, Mathf.RoundToInt(config.BaseBatchesPerTick.Value * currentSpeed));

            GUILayout.Label(
                $"最近扫描耗时: <b>{telemetry.LastScanMicroseconds:F1} μs</b>   |   累计批次数: <b>{telemetry.TotalBatchesSmelted}</b>   |   状态: {telemetry.LastSkipReason}",
                _richLabelStyle);

            GUILayout.Label(
                $"机甲电量: <b>{mechaEnergy:F2} / {mechaEnergyCap:F2} MJ ({mechaEnergyPercent:F1}%)</b>   |   20% 休眠锁: {lockStateText}",
                _richLabelStyle);

            GUILayout.Label("抓物保护 (inhandItemId): " + inhandText, _richLabelStyle);
            GUILayout.Label($"合成速度倍率 (replicateSpeed): <b>{currentSpeed:F2}x</b>   |   单次批次数上限: <b>{effectiveMaxBatches}</b> (基础 {config.BaseBatchesPerTick.Value})", _richLabelStyle);

            GUILayout.EndVertical();

            // ==========================================
            // 块 2: 功能开关与矿石目标产物配置器 (Controls & Target Selector)
            // ==========================================
            GUILayout.BeginVertical(_sectionStyle);
            GUILayout.Label("<color=#7FD4FF>【2. 功能开关与矿石目标产物】</color>", _headerStyle);

            GUILayout.BeginHorizontal();
            // 1. 总开关
            string enableText = config.Enabled.Value ? "<color=#66FF99>● 总开关：已开启</color>" : "<color=#FF6B6B>○ 总开关：已关闭</color>";
            // Flips the entry in place; the log text reads the value after the flip, so it reports
            // the new state.
            if (GUILayout.Button(enableText, config.Enabled.Value ? _activeButtonStyle : _normalButtonStyle, GUILayout.Height(26f)))
            {
                config.Enabled.Value = !config.Enabled.Value;
                telemetry.AddLog("设置", "总开关切换为 " + (config.Enabled.Value ? "开启" : "关闭"));
            }

            // 2. 机甲耗能
            string energyText = config.UseMechaEnergy.Value ? "<color=#FFD966>⚡ 机甲耗能：开启 (20%锁)</color>" : "<color=#AAAAAA>⚡ 机甲耗能：关闭 (免费)</color>";
            if (GUILayout.Button(energyText, config.UseMechaEnergy.Value ? _activeButtonStyle : _normalButtonStyle, GUILayout.Height(26f)))
            {
                config.UseMechaEnergy.Value = !config.UseMechaEnergy.Value;
                telemetry.AddLog("设置", "机甲耗能切换为 " + (config.UseMechaEnergy.Value ? "开启" : "关闭(免费)"));
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // 3. 弹窗提示开关
            bool curPopup = GUILayout.Toggle(config.ShowPopupTip.Value, " 产物气泡提示");
            if (curPopup != config.ShowPopupTip.Value)
            {
                config.ShowPopupTip.Value = curPopup;
            }

            // 4. 星球统计同步开关
            bool curStats = GUILayout.Toggle(config.RecordPlanetStatistics.Value, " 同步星球产耗统计");
            if (curStats != config.RecordPlanetStatistics.Value)
            {
                config.RecordPlanetStatistics.Value = curStats;
            }

            // 5. 控制台日志回显开关
            bool curLog = GUILayout.Toggle(config.EchoLogsToConsole.Value, " 写入 BepInEx 日志");
            if (curLog != config.EchoLogsToConsole.Value)
            {
                config.EchoLogsToConsole.Value = curLog;
            }
            GUILayout.EndHorizontal();

            // 矿石目标选择列表 (OreTargets 滚动框)
            _oreScrollPos = GUILayout.BeginScrollView(_oreScrollPos, GUILayout.Height(185f));
            // The ore list depends on the catalog, so until the catalog is initialized only a
            // waiting notice is drawn.
            if (!_engine.Catalog.IsInitialized)
            {
                GUILayout.Label("<color=#FFCC44>LDB 配方尚未加载（请等待游戏初始化完成）...</color>", _richLabelStyle);
            }
            else
            {
                // Read once per frame so that every group's resolution and unlock checks use the
                // same flag.
                bool mockUnlockAll = _engine.DebugMockUnlockAllBranches;
                for (int i = 0; i < _engine.Catalog.Groups.Count; i++)
                {
                    var group = _engine.Catalog.Groups[i];
                    int baseCount = package != null ? package.GetItemCount(group.OreItemId) : 0;
                    // This still returns each group's default when no entry is bound, so the list
                    // works before BindCatalogTargets has run.
                    int configuredOutput = config.GetConfiguredTargetOutput(group);

                    // Picks the option that would actually run for the configured output and the
                    // current unlock state. fellBack reports that the configured output was
                    // replaced, and missingOutput holds the requested ItemID for the note further
                    // down.
                    SmeltOption effectiveOption = _engine.Catalog.ResolveEffectiveOption(
                        group,
                        configuredOutput,
                        history,
                        mockUnlockAll,
                        out bool fellBack,
                        out int missingOutput);

                    GUILayout.BeginHorizontal();
                    string oreLabel = $"<b>{group.OreName}</b> <color=#BBBBBB>(x{baseCount})</color>";
                    GUILayout.Label(oreLabel, _richLabelStyle, GUILayout.Width(135f));

                    // 暂停按钮 (OutputItemId = 0)
                    bool isPaused = configuredOutput == 0;
                    string pauseLabel = isPaused ? "<color=#FF9999>[暂停]</color>" : "暂停";
                    if (GUILayout.Button(pauseLabel, isPaused ? _activeButtonStyle : _normalButtonStyle, GUILayout.Width(56f)))
                    {
                        config.SetConfiguredTargetOutput(group.OreItemId, 0);
                        telemetry.AddLog("设置", $"{group.OreName} 设为 [暂停]");
                    }

                    int visibleOptionCount = 0;
                    for (int optIdx = 0; optIdx < group.Options.Count; optIdx++)
                    {
                        var opt = group.Options[optIdx];
                        // Locked options get no button, so a configured target that is locked
                        // shows up only through the fallback note after the loop.
                        if (!_engine.Catalog.IsOptionUnlocked(opt, history, mockUnlockAll))
                            continue;

                        visibleOptionCount++;
                        bool isConfigured = configuredOutput == opt.OutputItemId;
                        bool isEffective = effectiveOption != null && effectiveOption.OutputItemId == opt.OutputItemId;

                        string ratioText = opt.IsVirtualDirect ? "直通" : $"{opt.InputCount}:{opt.OutputCount}";
                        string outputLabel = opt.OutputName + "(" + ratioText + ")";
                        // The configured option takes the green highlight; the yellow fallback
                        // label marks only the option that runs in place of a locked configured
                        // one.
                        if (isConfigured)
                        {
                            outputLabel = "<color=#66FF99>[" + outputLabel + "]</color>";
                        }
                        else if (fellBack && isEffective)
                        {
                            outputLabel = "<color=#FFCC44>[回退:" + outputLabel + "]</color>";
                        }

                        // A click stores the new target through SetConfiguredTargetOutput, which
                        // saves the file in the same frame.
                        if (GUILayout.Button(outputLabel, (isConfigured || isEffective) ? _activeButtonStyle : _normalButtonStyle, GUILayout.ExpandWidth(false)))
                        {
                            config.SetConfiguredTargetOutput(group.OreItemId, opt.OutputItemId);
                            telemetry.AddLog("设置", $"{group.OreName} 目标切换为 [{opt.OutputName}]");
                        }
                    }

                    // Having no unlocked option takes precedence over the fallback note, so such
                    // an ore shows only this notice.
                    if (visibleOptionCount == 0)
                    {
                        GUILayout.Label("<color=#999999>(当前存档无已解锁冶炼分支)</color>", _richLabelStyle);
                    }
                    else if (fellBack)
                    {
                        GUILayout.Label("<color=#FFCC44>※配置[" + SmeltRecipeCatalog.GetItemName(missingOutput) + "]未解锁</color>", _richLabelStyle);
                    }

                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            // ==========================================
            // 块 3: 性能与吞吐微调滑块 (Performance Sliders)
            // ==========================================
            GUILayout.BeginVertical(_sectionStyle);
            GUILayout.Label("<color=#7FD4FF>【3. 扫描频率与吞吐设置】</color>", _headerStyle);

            GUILayout.BeginHorizontal();
            int scanInterval = config.ScanIntervalTicks.Value;
            // Uses 60 ticks per second from the setting's description, so a value of 30 displays
            // as 0.50s.
            GUILayout.Label($"扫描间隔: <b>{scanInterval}</b> 帧 ({scanInterval / 60f:F2}s)", _richLabelStyle, GUILayout.Width(175f));
            // The slider range matches the 1–120 accepted range of ScanIntervalTicks, and the
            // clamp keeps every written value inside it.
            int newScanInterval = Mathf.RoundToInt(GUILayout.HorizontalSlider(scanInterval, 1, 120));
            if (newScanInterval != scanInterval)
            {
                config.ScanIntervalTicks.Value = Mathf.Clamp(newScanInterval, 1, 120);
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            int baseBatches = config.BaseBatchesPerTick.Value;
            GUILayout.Label($"基础单轮批数: <b>{baseBatches}</b> 批", _richLabelStyle, GUILayout.Width(175f));
            // This slider spans 1–20, narrower than the config's accepted 1–50, and the clamp
            // below keeps writes within 1–20.
            int newBaseBatches = Mathf.RoundToInt(GUILayout.HorizontalSlider(baseBatches, 1, 20));
            if (newBaseBatches != baseBatches)
            {
                config.BaseBatchesPerTick.Value = Mathf.Clamp(newBaseBatches, 1, 20);
            }
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();

            // ==========================================
            // 块 4: 事务日志滚动面板 (Transaction Log Panel)
            // ==========================================
            GUILayout.BeginVertical(_sectionStyle);
            GUILayout.BeginHorizontal();
            GUILayout.Label($"<color=#7FD4FF>【4. 运行事务日志 (最近 {SmeltTelemetry.MaxLogEntries} 条)】</color>", _headerStyle);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("清空日志", GUILayout.Width(72f)))
            {
                telemetry.ClearLogs();
            }
            GUILayout.EndHorizontal();

            // Refills the reused buffer from telemetry every frame, before the list is drawn.
            telemetry.CopyLogs(_logBuffer);
            _logScrollPos = GUILayout.BeginScrollView(_logScrollPos, GUILayout.ExpandHeight(true));
            if (_logBuffer.Count == 0)
            {
                GUILayout.Label("<color=#888888>暂无事务日志...</color>", _logLabelStyle);
            }
            else
            {
                // Runs from the end of the buffer to the start, so whatever CopyLogs placed last
                // is drawn at the top.
                for (int i = _logBuffer.Count - 1; i >= 0; i--)
                {
                    var entry = _logBuffer[i];
                    string catColor = GetCategoryColor(entry.Category);
                    GUILayout.Label($"<color=#999999>[{entry.Timestamp}]</color> <color={catColor}>[{entry.Category}]</color> {entry.Message}", _logLabelStyle);
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            // Only the top 24 pixels act as a drag handle, so clicks on the controls below never
            // move the window; the large width covers any window size.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
        }

        /// <summary>
        /// Categories are matched exactly against the labels passed to AddLog. Any other category,
        /// including the panel's own "设置" entries, gets the grey default.
        /// </summary>
        private static string GetCategoryColor(string category)
        {
            switch (category)
            {
                case "熔炼": return "#66FF99";
                case "低电": return "#FF6B6B";
                case "降级": return "#FFCC44";
                case "满包": return "#FFA94D";
                case "回滚": return "#FF5555";
                case "保护": return "#74C0FC";
                case "异常": return "#FF4444";
                default: return "#CCCCCC";
            }
        }
    }
}
