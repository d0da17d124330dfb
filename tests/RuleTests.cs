/*
 * Checks the rules beneath the jobs: clamping of edited settings, the reach and order of button
 * raycasts, name fallbacks, which players can be watched, and where the body camera sits. It also
 * covers the error paths for a missing bundle or screen background. Each test starts a GameScene
 * as PluginTest does, sometimes with a settings file, and reads results through the JobTests
 * helpers.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static JobTests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public sealed class RuleTests : PluginTest
{
    [Fact]
    public void EditedSettingsAreClampedAndUsed()
    {
        // Each out-of-range value is clamped: width 10 rises to 64, height 5000 falls to 720 and
        // 200 degrees fall to 110. A frame rate of 10 limits renders, and an intensity of 0 keeps
        // the light off.
        GameScene scene = Start("[Camera]\nResolutionWidth = 10\nResolutionHeight = 5000\nFieldOfView = 200\nFrameRate = 10\nNightVisionIntensity = 0\n");
        Camera bodyCam = null;
        bool lightOn = false;
        Camera.onPreRender += cam => lightOn |= (bodyCam = cam).GetComponent<Light>().enabled;
        int before = scene.Renders;
        Do(scene, "wait 1");

        Assert.Equal((64, 720), (bodyCam.targetTexture.width, bodyCam.targetTexture.height));
        Assert.Equal(110f, bodyCam.fieldOfView);
        // One second at 10 renders a second gives about ten, with one either way allowed for the
        // fixed frame steps.
        Assert.InRange(scene.Renders - before, 9, 11);
        Assert.False(lightOn);
    }

    /// <summary>
    /// 100 is clamped to 10, so 9 reaches and 11 does not; 0.1 rises to 1.5, so 1.2 reaches and 2
    /// does not.
    /// </summary>
    [Theory]
    [InlineData("100", 9f, 11f)]
    [InlineData("0.1", 1.2f, 2f)]
    public void ButtonReachIsClampedTo1Point5To10(string setting, float within, float beyond)
    {
        GameScene scene = Start("[Interaction]\nMaxInteractDistance = " + setting + "\n");
        Do(scene, $"stand {beyond}", "look power");
        Assert.Empty(GUI.Labels);
        Do(scene, $"stand {within}", "look power");
        Assert.Equal("监控开关", GUI.Labels.Last());
    }

    [Fact]
    public void NearerButtonWinsWhenTheRayCrossesBoth()
    {
        GameScene scene = Start();
        Vector3 power = scene.Part("WELVOTO_PowerButton").transform.position, toSwitch = scene.Part("WELVOTO_SwitchButton").transform.position - power;
        // Placed behind the power button on the line to the switch, the ray crosses power first;
        // from beyond the switch looking back, it crosses the switch first.
        scene.MainCamera.transform.position = power - toSwitch;
        scene.MainCamera.transform.rotation = Quaternion.LookRotation(toSwitch);
        scene.Frames(1);
        Assert.Equal("监控开关", GUI.Labels.Last());

        scene.MainCamera.transform.position = power + toSwitch * 2f;
        scene.MainCamera.transform.rotation = Quaternion.LookRotation(-toSwitch);
        scene.Frames(1);
        Assert.StartsWith("切换视角", GUI.Labels.Last());
    }

    [Fact]
    public void NameIsCutFallsBackMarksTheDeadAndWaitsForTeammates()
    {
        GameScene scene = Start();
        PlayerAvatar mate = scene.Join("Mate");
        // A blank name falls back to one label for the local player and another for a teammate.
        scene.LocalPlayer.playerName = " ";
        Do(scene, "remote on 1");
        Assert.Equal("自己", NameLabel(scene));
        mate.playerName = "";
        Do(scene, "remote on 2");
        Assert.Equal("队友", NameLabel(scene));
        mate.playerName = "ABCDEFGHIJKLMN";
        // A zero view id keeps the current target while setting power; the fourteen-letter name is
        // cut to ten and marked as dead, and the badge's red reaches 1.
        Do(scene, "die ABCDEFGHIJKLMN", "remote on 0");
        Assert.Equal("ABCDEFGHIJ (阵亡)", NameLabel(scene));
        Assert.Equal(1f, scene.Part("LiveBadge").GetComponent<RawImage>().color.r);

        Do(scene, "leave ABCDEFGHIJKLMN");
        // With nobody watchable, not even the local player, the waiting label shows and the
        // badge's red drops below 1.
        scene.LocalPlayer.isDisabled = true;
        scene.Frames(1);
        Assert.Equal("等待队友", NameLabel(scene));
        Assert.True(scene.Part("LiveBadge").GetComponent<RawImage>().color.r < 1f);
    }

    [Fact]
    public void DisabledPlayerIsWatchableOnlyWhileItsDeathHeadIsActive()
    {
        GameScene scene = Start();
        PlayerAvatar alice = scene.Join("Alice");
        alice.isDisabled = true;
        // A disabled player is skipped until its death head is active, and then the camera sits on
        // the death head.
        Do(scene, "look switch", "press");
        Assert.Equal("Me", NameLabel(scene));
        Do(scene, "die Alice", "press");
        Assert.Equal("Alice (阵亡)", NameLabel(scene));
        Assert.Equal(alice.playerDeathHead.transform.TransformPoint(new Vector3(0f, 0.02f, 0.16f)), scene.LastRenderFrom);
    }

    [Fact]
    public void BodyCamFallsBackFromHeadToVisionToRaisedRoot()
    {
        GameScene scene = Start();
        // The local player is watched from 0.12 ahead of the main camera; a remote player uses the
        // head-up transform, then the vision transform, then the root raised by 1.45.
        Assert.Equal(scene.MainCamera.transform.TransformPoint(new Vector3(0f, 0f, 0.12f)), scene.LastRenderFrom);
        PlayerAvatar alice = scene.Join("Alice");
        Transform vision = alice.playerAvatarVisuals.meshParent.transform;
        alice.playerAvatarVisuals.headUpTransform = null;
        alice.PlayerVisionTarget = alice.gameObject.AddComponent<PlayerVisionTarget>();
        alice.PlayerVisionTarget.VisionTransform = vision;
        Do(scene, "remote on 2");
        Assert.Equal(vision.TransformPoint(new Vector3(0f, 0.04f, 0.15f)), scene.LastRenderFrom);
        alice.PlayerVisionTarget = null;
        scene.Frames(1);
        Assert.Equal(alice.transform.TransformPoint(new Vector3(0f, 1.45f, 0.15f)), scene.LastRenderFrom);
    }

    [Fact]
    public void UnknownOrZeroViewIdKeepsTheTarget()
    {
        GameScene scene = Start();
        scene.Join("Alice");
        // An unknown id still applies the power but leaves the target.
        Do(scene, "remote on 2", "remote off 99");
        Assert.Equal("Alice", NameLabel(scene));
        Assert.False(MonitorOn(scene));
        Do(scene, "remote on 0");
        Assert.Equal("Alice", NameLabel(scene));
    }

    [Fact]
    public void ButtonsComeFromALoadedBundleElseTheFileBesideTheDll()
    {
        // The same plug-in DLL is not loaded twice, as Harmony tells patches apart by their module.
        string besideDll = Path.Combine(Plugins, "truckbodycam_button_assets");
        // The move target is relative, so the bundle lands in the test's folder, and it is put
        // back afterwards for other tests.
        File.Move(besideDll, "moved_button_assets");
        try
        {
            GameScene scene = Start();
            Assert.Contains("Button AssetBundle not found at: " + besideDll, Log.ToString());
            // Without the bundle, the press leaves the monitor on.
            Do(scene, "look power", "press");
            Assert.True(MonitorOn(scene));

            Engine.Reset();
            // A bundle that is already loaded is used instead of the file beside the DLL, so the
            // press now turns the monitor off.
            AssetBundle.LoadFromFile("moved_button_assets");
            scene = Start();
            Do(scene, "look power", "press");
            Assert.False(MonitorOn(scene));
        }
        finally
        {
            File.Move("moved_button_assets", besideDll);
        }
    }

    [Fact]
    public void ScreenWithoutBackgroundGetsNoOverlay()
    {
        // The scene is made without Start so the background can be cleared before the frames in
        // which the screen starts.
        var scene = new GameScene(Plugins);
        scene.TruckScreen.background = null;
        scene.Frames(2);
        Assert.Contains("TruckScreenText.background not found; cannot attach monitor UI.", Log.ToString());
        Assert.Null(scene.Part("MonitorFeedPanel"));
        Assert.Null(scene.Part("WELVOTO_PowerButton"));
    }
}
