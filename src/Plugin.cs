/*
 * Sets up a BepInEx plugin that, on load, binds camera and interaction settings and applies the
 * Harmony patches in TruckScreenPatches. Those patches add a TruckBodyCamController to each truck
 * screen when it starts and tell the current controller instance when the truck takes off. A
 * lazily cached lookup supplies the ConfirmButton prefab, first from bundles already loaded, then
 * from a bundle file beside the plugin. Awake must run before that lookup, since it sets the log
 * and plugin directory it uses.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace WELVOTO.TruckBodyCam
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This GUID is also the Harmony id that UnpatchAll uses and the name BepInEx gives the
        /// config file, so changing it drops saved settings.
        /// </summary>
        public const string PluginGuid = "welvoto.truckmonitor";
        public const string PluginName = "WELVOTO-TruckMonitor";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Assigned in Awake and static so other classes can log through it; it is null before
        /// Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// If GetDirectoryName returns null this becomes an empty string, so the fallback bundle
        /// path becomes the bare file name.
        /// </summary>
        private static string pluginDir;
        /// <summary>
        /// Set only when the fallback file is loaded here, so OnDestroy unloads just that bundle
        /// and never one loaded by other code.
        /// </summary>
        private static AssetBundle buttonBundle;
        private static GameObject cachedButtonPrefab;

        // 配置项
        internal static ConfigEntry<int> ResolutionWidth;
        internal static ConfigEntry<int> ResolutionHeight;
        internal static ConfigEntry<int> FrameRate;
        internal static ConfigEntry<float> FieldOfView;
        internal static ConfigEntry<float> NightVisionIntensity;
        internal static ConfigEntry<float> MaxInteractDistance;
        internal static ConfigEntry<bool> IncludeLocalPlayer;

        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            pluginDir = Path.GetDirectoryName(Info.Location) ?? string.Empty;

            // 注册配置项
            ResolutionWidth = Config.Bind("Camera", "ResolutionWidth", 256, "监控渲染宽度 (默认 256，越大越清晰但越吃性能)");
            ResolutionHeight = Config.Bind("Camera", "ResolutionHeight", 144, "监控渲染高度 (默认 144)");
            FrameRate = Config.Bind("Camera", "FrameRate", 0, "监控刷新帧率 (0 为跟随游戏主帧率，设为正数则限帧渲染)");
            FieldOfView = Config.Bind("Camera", "FieldOfView", 75f, "监控摄像机视野角度 (FOV)");
            NightVisionIntensity = Config.Bind("Camera", "NightVisionIntensity", 0.65f, "监控夜视补光强度 (0 为不补光)");
            MaxInteractDistance = Config.Bind("Interaction", "MaxInteractDistance", 4.5f, "按钮最远交互距离 (米)");
            IncludeLocalPlayer = Config.Bind("Camera", "IncludeLocalPlayer", true, "是否把本地玩家自己也加入切换列表");

            // Only TruckScreenPatches is processed, not every patch class in the assembly.
            harmony = new Harmony(PluginGuid);
            harmony.CreateClassProcessor(typeof(TruckScreenPatches)).Patch();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
        }

        /// <summary>
        /// Returns the cached prefab, else the first loaded bundle containing ConfirmButton, else
        /// the asset from the fallback file. A null result is not cached, so a later call searches
        /// again.
        /// </summary>
        internal static GameObject GetConfirmButtonPrefab()
        {
            // 如果已经缓存过，直接返回
            if (cachedButtonPrefab != null) return cachedButtonPrefab;

            // 优先从已加载的 AssetBundle 查找
            foreach (AssetBundle bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle != null && bundle.Contains("ConfirmButton"))
                {
                    GameObject prefab = bundle.LoadAsset<GameObject>("ConfirmButton");
                    if (prefab != null)
                    {
                        cachedButtonPrefab = prefab;
                        return cachedButtonPrefab;
                    }
                }
            }

            // 回退到独立的 AssetBundle 文件
            string bundlePath = Path.Combine(pluginDir, "truckbodycam_button_assets");
            if (!File.Exists(bundlePath))
            {
                Log.LogError("Button AssetBundle not found at: " + bundlePath);
                return null;
            }

            // Reached only when no already loaded bundle had the asset.
            buttonBundle = AssetBundle.LoadFromFile(bundlePath);
            if (buttonBundle == null)
            {
                Log.LogError("Failed to load AssetBundle: " + bundlePath);
                return null;
            }

            cachedButtonPrefab = buttonBundle.LoadAsset<GameObject>("ConfirmButton");
            return cachedButtonPrefab;
        }

        private void OnDestroy()
        {
            // Removes only patches registered under this id, leaving other plugins' patches
            // intact.
            harmony?.UnpatchAll(PluginGuid);
            if (buttonBundle != null)
            {
                // Passing false frees the bundle data but keeps assets already loaded from it,
                // such as the cached prefab.
                buttonBundle.Unload(false);
                buttonBundle = null;
            }
        }
    }

    internal static class TruckScreenPatches
    {
        [HarmonyPatch(typeof(TruckScreenText), "Start")]
        [HarmonyPostfix]
        private static void TruckScreenStartPostfix(TruckScreenText __instance)
        {
            if (__instance == null) return;
            // Stops a second controller being added if the component is already on this object.
            if (__instance.GetComponent<TruckBodyCamController>() == null)
            {
                __instance.gameObject.AddComponent<TruckBodyCamController>();
            }
        }

        [HarmonyPatch(typeof(TruckScreenOpen), "TruckScreenOpenStartLogic")]
        [HarmonyPostfix]
        private static void TruckScreenTakeoffPostfix()
        {
            // If no controller has set Instance, the takeoff is ignored.
            TruckBodyCamController.Instance?.OnTruckTakeoff();
        }
    }
}
