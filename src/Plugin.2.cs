using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WELVOTO.TruckBodyCam;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// BepInEx names this plugin's config file after the GUID, and Harmony uses it as the owner id
    /// for the patches.
    /// </summary>
    public const string PluginGuid = "welvoto.repo.truckbodycam";
    public const string PluginName = "WELVOTO TruckBodyCam";
    public const string PluginVersion = "1.0.0";

    // ===== Config Entries =====
    public static ConfigEntry<int> ResolutionWidth { get; private set; } = null!;
    public static ConfigEntry<int> ResolutionHeight { get; private set; } = null!;
    public static ConfigEntry<int> FrameRate { get; private set; } = null!;
    public static ConfigEntry<float> FieldOfView { get; private set; } = null!;
    public static ConfigEntry<float> NightVisionIntensity { get; private set; } = null!;
    public static ConfigEntry<float> MaxInteractDistance { get; private set; } = null!;
    public static ConfigEntry<bool> IncludeLocalPlayer { get; private set; } = null!;

    public static ManualLogSource Log { get; private set; } = null!;

    private Harmony? _harmony;

    private void Awake()
    {
        // Assigned first so patches and the controller can log from their first call.
        Log = Logger;

        ResolutionWidth = Config.Bind("Camera", "Resolution.Width", 192,
            new ConfigDescription("WELVOTO TruckBodyCam: The horizontal pixel resolution of the onboard camera."));
        ResolutionHeight = Config.Bind("Camera", "Resolution.Height", 108,
            new ConfigDescription("WELVOTO TruckBodyCam: The vertical pixel resolution of the onboard camera."));
        FrameRate = Config.Bind("Camera", "Framerate", 24,
            new ConfigDescription("WELVOTO TruckBodyCam: Onboard camera rendering frame rate limit."));
        FieldOfView = Config.Bind("Camera", "FieldOfView", 70f,
            new ConfigDescription("WELVOTO TruckBodyCam: Field of view of the onboard camera."));
        NightVisionIntensity = Config.Bind("Camera", "NightVisionIntensity", 0.8f,
            new ConfigDescription("WELVOTO TruckBodyCam: Night vision spotlight brightness intensity."));
        MaxInteractDistance = Config.Bind("Controls", "MaxInteractDistance", 4.5f,
            new ConfigDescription("WELVOTO TruckBodyCam: Maximum distance to interact with bezel switches in meters."));
        IncludeLocalPlayer = Config.Bind("Data", "IncludeLocalPlayer", true,
            new ConfigDescription("WELVOTO TruckBodyCam: If true, the monitor can track the local player."));

        // Patches are registered under the plugin GUID, so UnpatchSelf in OnDestroy removes only
        // these.
        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll();

        Log.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }

    private void OnDestroy()
    {
        _harmony?.UnpatchSelf();
    }
}
