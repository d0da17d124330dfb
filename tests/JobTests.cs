/*
 * Tests each job of the truck monitor through a GameScene: a test starts the scene, gives it text
 * commands through Do, and checks the result. It reads the result from the scene's named parts,
 * the render counter, the messages recorded in Received, the captured console log and the labels
 * left in GUI. MonitorOn and NameLabel read the power state and the watched player from the feed
 * panel's active flag and the name text. Where a test needs the body camera, it hooks
 * Camera.onPreRender, which the stub's Render calls once per render.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>One test a job of the plug-in, driven through the example host's commands.</summary>
public sealed class JobTests : PluginTest
{
    /// <summary>
    /// The feed panel's active flag stands for the monitor's power in every assertion below.
    /// </summary>
    internal static bool MonitorOn(GameScene scene) => scene.Part("MonitorFeedPanel").activeSelf;
    internal static string NameLabel(GameScene scene) => scene.Part("NameText").GetComponent<TextMeshProUGUI>().text;

    /// <summary>
    /// Commands run in the given order, so a look must come before the press or click meant for the
    /// aimed button.
    /// </summary>
    internal static void Do(GameScene scene, params string[] commands)
    {
        foreach (string command in commands) scene.Run(command);
    }

    [Fact]
    public void UnloadingThePluginRemovesItsPatchesAndUnloadsItsBundle()
    {
        Start();
        // Starting loads one bundle, so after unloading there must be none.
        Assert.Single(AssetBundle.GetAllLoadedAssetBundles());

        Object.Destroy(Object.FindAnyObjectByType<BaseUnityPlugin>().gameObject);
        // The screen is made after the plug-in is gone, so a controller on it could only come from
        // a patch still in place.
        var screen = new GameObject("Another Screen").AddComponent<TruckScreenText>();
        Engine.Step(GameScene.FrameTime);

        Assert.Empty(AssetBundle.GetAllLoadedAssetBundles());
        Assert.DoesNotContain(screen.gameObject.GetComponentsInChildren<MonoBehaviour>(true), b => b.GetType().Name == "TruckBodyCamController");
    }

    [Fact]
    public void StartedScreenGetsOneMonitorWithCameraLightOverlayAndButtons()
    {
        GameScene scene = Start();
        // Calling the screen's private Start a second time must not add a second controller, as
        // the count below checks.
        typeof(TruckScreenText).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scene.TruckScreen, null);
        Camera bodyCam = null;
        // The camera handed to the pre-render callback is kept as the body camera.
        Camera.onPreRender += cam => bodyCam = cam;
        scene.Frames(1);

        Assert.Equal(1, Controllers(scene));
        Texture feed = scene.Part("FeedRawImage").GetComponent<RawImage>().texture;
        Assert.Same(bodyCam.targetTexture, feed);
        // 256 by 144 and 75 degrees are the defaults that LoadTests reads back from the written
        // settings.
        Assert.Equal((256, 144), (feed.width, feed.height));
        Assert.Equal(75f, bodyCam.fieldOfView);
        Assert.NotNull(bodyCam.GetComponent<Light>());
        Assert.Equal(64, scene.Part("LiveBadge").GetComponent<RawImage>().texture.width);
        Assert.Equal("Me", NameLabel(scene));
        Assert.NotNull(scene.Part("WELVOTO_PowerButton").GetComponent<BoxCollider>());
        Assert.NotNull(scene.Part("WELVOTO_SwitchButton").GetComponent<BoxCollider>());
    }

    [Fact]
    public void LiveFeedRendersTheTargetsViewEveryFrameWithItsHeadHiddenAndTheLightOn()
    {
        GameScene scene = Start();
        PlayerAvatar alice = scene.Join("Alice");
        // The second word is the power state and the number is a view id; in these scenes the
        // local player has 1 and the first to join has 2.
        Do(scene, "remote on 2");
        MeshRenderer body = alice.playerAvatarVisuals.meshParent.GetComponent<MeshRenderer>();
        bool headShown = true, lightOn = false;
        // Read during the render: the watched body and flashlight must be hidden and the light on,
        // while the check after the frames shows both restored.
        Camera.onPreRender += cam =>
        {
            headShown = body.enabled || alice.flashlightController.mesh.enabled;
            lightOn = cam.GetComponent<Light>().enabled;
        };
        int before = scene.Renders;
        scene.Frames(10);

        // With the default frame rate of 0, every frame renders once, so ten frames give ten
        // renders.
        Assert.Equal(10, scene.Renders - before);
        Assert.False(headShown);
        Assert.True(lightOn);
        Assert.True(body.enabled && alice.flashlightController.mesh.enabled);
        Assert.Equal(alice.playerAvatarVisuals.headUpTransform.TransformPoint(new Vector3(0f, 0.04f, 0.15f)), scene.LastRenderFrom);

        // No render happens after 'stand 20 out'; the 'stand 20' command alone renders again, with
        // no Frames call.
        Do(scene, "stand 20 out");
        before = scene.Renders;
        scene.Frames(5);
        Assert.Equal(before, scene.Renders);
        Do(scene, "stand 20");
        Assert.True(scene.Renders > before);

        Do(scene, "leave Alice");
        Assert.Equal("Me", NameLabel(scene));
    }

    [Fact]
    public void PowerButtonTogglesSquashesPlaysAndSends()
    {
        GameScene scene = Start();
        // Index 1 skips the button's own Transform, which GetComponentsInChildren lists first, and
        // takes the pivot below it.
        Transform pivot = scene.Part("WELVOTO_PowerButton").GetComponentsInChildren<Transform>(true)[1];
        Do(scene, "look power", "press");

        // The monitor starts on, so this press turns it off and sends the power flag with the view
        // id.
        Assert.False(MonitorOn(scene));
        Assert.Equal(new object[] { false, 1 }, scene.Received.Last());
        // While an ExtractionPoint exists the press plays ExtractionButton; once it is destroyed,
        // the fallback click plays instead.
        Assert.Contains("[Speaker] ExtractionButton", Log.ToString());
        Assert.True(pivot.localScale.y < pivot.localScale.x);
        Do(scene, "wait 0.3");
        Assert.Equal(pivot.localScale.x, pivot.localScale.y);

        Object.Destroy(Object.FindAnyObjectByType<ExtractionPoint>());
        Do(scene, "click");
        Assert.True(MonitorOn(scene));
        Assert.Equal(new object[] { true, 1 }, scene.Received.Last());
        Assert.Contains("[Speaker] WELVOTO_BtnClick", Log.ToString());
    }

    [Fact]
    public void SwitchButtonMovesToTheNextPlayerAndSends()
    {
        GameScene scene = Start();
        scene.Join("Alice");
        Do(scene, "look switch", "press");

        // From Me the switch goes to Alice and then wraps back to Me.
        Assert.Equal("Alice", NameLabel(scene));
        Assert.Equal(new object[] { true, 2 }, scene.Received.Last());
        Do(scene, "press");
        Assert.Equal("Me", NameLabel(scene));
    }

    [Fact]
    public void AimedButtonShowsItsHint()
    {
        GameScene scene = Start();
        Do(scene, "look power");
        // Power shows a fixed hint, and switch shows its hint with the current target in
        // parentheses; looking away leaves no label at all.
        Assert.Equal("监控开关", GUI.Labels.Last());
        Do(scene, "look switch");
        Assert.Equal("切换视角 (Me)", GUI.Labels.Last());
        Do(scene, "look away");
        Assert.Empty(GUI.Labels);
    }

    [Fact]
    public void RemoteEventSetsPowerAndTarget()
    {
        GameScene scene = Start();
        scene.Join("Alice");
        // A remote event sets power and target together, even when it turns the monitor off.
        Do(scene, "remote off 2");
        Assert.False(MonitorOn(scene));
        Assert.Equal("Alice", NameLabel(scene));
        Do(scene, "remote on 1");
        Assert.True(MonitorOn(scene));
        Assert.Equal("Me", NameLabel(scene));
    }

    [Fact]
    public void TakeoffTurnsTheMonitorOffForGood()
    {
        GameScene scene = Start();
        Do(scene, "takeoff");
        Assert.False(MonitorOn(scene));
        Assert.Contains("Truck takeoff detected: monitor turned OFF.", Log.ToString());

        // After takeoff neither a press nor a remote event turns the monitor back on; nothing is
        // sent and nothing renders.
        Do(scene, "look power", "press");
        Assert.False(MonitorOn(scene));
        Assert.Empty(scene.Received);
        int renders = scene.Renders;
        Do(scene, "remote on 1");
        Assert.False(MonitorOn(scene));
        Assert.Equal(renders, scene.Renders);
    }

    [Fact]
    public void LocalPlayerIsLeftOutUnlessNobodyElseIsWatchable()
    {
        GameScene scene = Start("[Camera]\nIncludeLocalPlayer = false\n");
        Assert.Equal("Me", NameLabel(scene));
        scene.Join("Alice");
        scene.Join("Bob");
        Do(scene, "look switch", "press");
        // From Me the first press lands on Bob and the next on Alice.
        Assert.Equal("Bob", NameLabel(scene));
        Do(scene, "press");
        Assert.Equal("Alice", NameLabel(scene));

        Do(scene, "leave Alice", "leave Bob");
        Assert.Equal("Me", NameLabel(scene));
    }

    [Fact]
    public void DestroyingTheMonitorRemovesWhatItMade()
    {
        GameScene scene = Start();
        Camera bodyCam = null;
        Camera.onPreRender += cam => bodyCam = cam;
        scene.Frames(1);
        Texture feed = scene.Part("FeedRawImage").GetComponent<RawImage>().texture;
        Texture badge = scene.Part("LiveBadge").GetComponent<RawImage>().texture;
        // The controller is found by its type name, and its private click clip is read by
        // reflection so its removal can be checked.
        MonoBehaviour monitor = scene.TruckScreen.gameObject.GetComponentsInChildren<MonoBehaviour>(true).Single(b => b.GetType().Name == "TruckBodyCamController");
        var click = (AudioClip)monitor.GetType().GetField("fallbackClickClip", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(monitor);

        Object.Destroy(monitor);

        Assert.Null(scene.Part("WELVOTO_PowerButton"));
        Assert.Null(scene.Part("WELVOTO_SwitchButton"));
        // The camera, both textures and the click clip must all be destroyed along with the
        // monitor.
        Assert.True(bodyCam == null && feed == null && badge == null && click == null);
    }
}
