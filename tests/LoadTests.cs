/*
 * Sets up every test the same way: PluginTest resets the Engine, moves the current directory into
 * a fresh temporary folder and sends console output to Log. Dispose undoes all three and deletes
 * the folder. Because the settings path is relative, each test writes and reads its own settings
 * file in that folder. LoadTests then checks a plain start.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts the plug-in as the example host does, in a folder of its own, with fixed frame steps.</summary>
public abstract class PluginTest : IDisposable
{
    protected static readonly string Plugins = Path.Combine(AppContext.BaseDirectory, "plugins");
    protected readonly StringWriter Log = new StringWriter();
    private readonly TextWriter console = Console.Out;
    private readonly string work = Directory.CreateTempSubdirectory("truckmonitor").FullName;

    protected PluginTest()
    {
        Engine.Reset();
        Directory.SetCurrentDirectory(work);
        Console.SetOut(Log);
    }

    public void Dispose()
    {
        Engine.Reset();
        Console.SetOut(console);
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Directory.Delete(work, true);
    }

    protected static string ConfigPath => Path.Combine("BepInEx", "config", "welvoto.truckmonitor.cfg");

    /// <summary>Starts the scene with the given settings file, if any, and lets the truck screen start.</summary>
    protected static GameScene Start(string settings = null)
    {
        if (settings != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, settings);
        }
        var scene = new GameScene(Plugins);
        scene.Frames(2);
        return scene;
    }

    /// <summary>
    /// Controllers are counted by type name among all behaviours under the screen, inactive ones
    /// included.
    /// </summary>
    protected static int Controllers(GameScene scene) => scene.TruckScreen.gameObject.GetComponentsInChildren<MonoBehaviour>(true).Count(b => b.GetType().Name == "TruckBodyCamController");
}

public sealed class LoadTests : PluginTest
{
    [Fact]
    public void LoadedPluginWritesItsSettingsAndTheStartedScreenGetsOneMonitor()
    {
        GameScene scene = Start();

        Assert.Contains("[Info   :WELVOTO-TruckMonitor] WELVOTO-TruckMonitor v1.0.0 loaded.", Log.ToString());
        string settings = File.ReadAllText(ConfigPath);
        // These are the values the plug-in writes when no settings file exists.
        foreach (string line in new[] { "[Camera]", "ResolutionWidth = 256", "ResolutionHeight = 144", "FrameRate = 0", "FieldOfView = 75", "NightVisionIntensity = 0.65", "IncludeLocalPlayer = true", "[Interaction]", "MaxInteractDistance = 4.5" })
        {
            Assert.Contains(line, settings);
        }
        Assert.Equal(1, Controllers(scene));
        Assert.NotNull(scene.Part("MonitorFeedPanel"));
        Assert.NotNull(scene.Part("WELVOTO_PowerButton"));
        Assert.NotNull(scene.Part("WELVOTO_SwitchButton"));
    }
}
