/*
 * Boots the smelting add-on: Awake builds config, catalog, telemetry, engine and the F9 panel,
 * then installs the Harmony postfixes. The postfixes reach the engine through the static Instance.
 * Load completion and game begin build the catalog, every player tick drives the engine, and begin
 * or end of a game resets per-session state. Unity's Update and OnGUI are forwarded to the panel.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AutoSmeltInBag
{
    #region Data Models (Ore, Option)

    /// <summary>
    /// One target ore and its smelting options; ConfigKey and the defaults feed config binding, and
    /// Options holds candidate products in the order fallback searches them.
    /// </summary>
    public sealed class OreSmeltGroup
    {
        public int OreItemId;
        /// <summary>
        /// Looked up through the item database on every read; a missing item yields an Item# label.
        /// </summary>
        public string OreName => SmeltRecipeCatalog.GetItemName(OreItemId);
        public string ConfigKey;
        public bool DefaultEnabled;
        /// <summary>
        /// Output of the lowest-recipe-ID option, set after sorting and before the virtual steel
        /// route is appended, so it is never that route.
        /// </summary>
        public int DefaultPrimaryOutputId;
        public readonly List<SmeltOption> Options = new List<SmeltOption>();
    }

    /// <summary>
    /// 单条熔炼方案（直接熔炼或虚拟直通）
    /// </summary>
    public sealed class SmeltOption
    {
        public int OreItemId;
        public int OutputItemId;
        public string OutputName => SmeltRecipeCatalog.GetItemName(OutputItemId);

        public int InputCount;          // 每批送入冶炼的矿石数
        public int OutputCount;         // 每批产出的目标成品数
        public int TimeSpendTicks;      // 总冶炼消耗 Tick
        public double EnergyCostJoules; // 电力成本（焦耳）
        public int[] RequiredRecipeIds;  // 需要同时解锁的配方 ID
        public int PrimaryRecipeId;     // 排序用的主要配方 ID
        public bool IsVirtualDirect;    // 是否为 铁矿 直熔 钢 的虚拟直通成品路线
    }

    #endregion

    #region DSP Patches

    internal static class AutoSmeltPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VFPreload), "InvokeOnLoadWorkEnded")]
        private static void VFPreload_InvokeOnLoadWorkEnded_Postfix()
        {
            // Builds the catalog once game data has loaded; later calls return early once it is
            // initialized.
            AutoSmeltPlugin.Instance?.Engine?.EnsureCatalogInitialized();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GameTick))]
        private static void Player_GameTick_Postfix(Player __instance, long time)
        {
            AutoSmeltPlugin.Instance?.Engine?.OnPlayerGameTick(__instance, time);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameMain), "Begin")]
        private static void GameMain_Begin_Postfix()
        {
            AutoSmeltPlugin.Instance?.Engine?.EnsureCatalogInitialized();
            // Clears tick counter, rotation, low-energy latch and log dedup sets so a previous
            // save's state does not carry over.
            AutoSmeltPlugin.Instance?.Engine?.ResetForSaveChange("检测到存档载入，已重置运行时状态与跨档降级检查");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameMain), "End")]
        private static void GameMain_End_Postfix()
        {
            AutoSmeltPlugin.Instance?.Engine?.ResetForSaveChange("已退出当前存档");
        }
    }

    #endregion

    #region Unity Plugin Bootstrap

    [BepInPlugin("com.autosmeltinbag.dsp", "AutoSmeltInBag", "0.1.0")]
    public sealed class AutoSmeltPlugin : BaseUnityPlugin
    {
        public static AutoSmeltPlugin Instance { get; private set; }

        public AutoSmeltConfig PluginConfig { get; private set; }
        public SmeltRecipeCatalog Catalog { get; private set; }
        public SmeltTelemetry Telemetry { get; private set; }
        public AutoSmeltEngine Engine { get; private set; }
        public AutoSmeltDebugPanel DebugPanel { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Instance = this;

            PluginConfig = new AutoSmeltConfig(Config);
            Catalog = new SmeltRecipeCatalog();
            Telemetry = new SmeltTelemetry(Logger, () => PluginConfig.EchoLogsToConsole.Value);
            Engine = new AutoSmeltEngine(PluginConfig, Catalog, Telemetry, Logger);
            DebugPanel = new AutoSmeltDebugPanel(Engine);

            _harmony = new Harmony("com.autosmeltinbag.dsp");
            _harmony.PatchAll(typeof(AutoSmeltPatches));

            // Can fail quietly if the item and recipe tables are not loaded yet; the load,
            // game-begin and tick hooks retry.
            Engine.EnsureCatalogInitialized();

            Logger.LogInfo("AutoSmeltInBag v0.1.0 initialized. Press F9 in-game for control panel.");
        }

        private void Update()
        {
            DebugPanel?.OnUpdate();
        }

        private void OnGUI()
        {
            DebugPanel?.OnGUI();
        }

        private void OnDestroy()
        {
            // Removes this Harmony ID's patches; Instance is cleared only if it still points at
            // this object.
            _harmony?.UnpatchSelf();
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }

    #endregion
}
