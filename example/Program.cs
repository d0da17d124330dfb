// The start: a short example host that plays BepInEx's and the game's part for the plug-in, through
// the stand-ins of stubs/. It loads the plug-in from plugins/, lays out the truck screen, the local
// player and the main camera, steps frames at 60 a second and reads commands from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// OnEvent records the payload of each event sent to it once the constructor has registered it with
/// PhotonNetwork.
/// </summary>
public sealed class GameScene : IOnEventCallback
{
    /// <summary>
    /// wait 2 runs Math.Round(2 × 60) = 120 steps of this length.
    /// </summary>
    public const float FrameTime = 1f / 60f;

    public readonly Camera MainCamera;
    public readonly TruckScreenText TruckScreen;
    public readonly TruckScreenOpen ScreenOpen;
    public readonly PlayerAvatar LocalPlayer;
    /// <summary>The payloads of the sync events that reached this client.</summary>
    public readonly List<object[]> Received = new List<object[]>();
    public int Renders;
    public Vector3 LastRenderFrom;
    /// <summary>
    /// Given out by Join and never reused: the local player gets 1 and the first joined player 2,
    /// and a player who leaves keeps its id taken.
    /// </summary>
    private int nextViewId = 1;

    /// <summary>BepInEx loads the plug-in before the game lays out its scene; the truck screen starts on the first frame.</summary>
    public GameScene(string pluginsFolder)
    {
        // Runs first, while the scene is empty, so the plug-in's Awake comes before any screen,
        // player or camera exists.
        Chainloader.LoadPlugins(pluginsFolder);
        PhotonNetwork.InRoom = true;
        PhotonNetwork.AddCallbackTarget(this);
        Camera.onPreRender += cam =>
        {
            Renders++;
            LastRenderFrom = cam.transform.position;
        };

        var screen = new GameObject("Truck Screen", typeof(RectTransform));
        screen.transform.position = new Vector3(0f, 1.5f, 0f);
        var background = new GameObject("Background", typeof(RectTransform));
        background.transform.SetParent(screen.transform, false);
        RawImage image = background.AddComponent<RawImage>();
        // The root has no size and the anchors meet at the centre, so the rect is just sizeDelta.
        // About the root at height 1.5, that gives x from -0.8 to 0.8 and y from 1.05 to 1.95 in
        // the world.
        image.rectTransform.sizeDelta = new Vector2(1.6f, 0.9f);
        var text = new GameObject("Text", typeof(RectTransform));
        text.transform.SetParent(screen.transform, false);
        // AddComponent runs its Awake at once, before background and textMesh are set below, so
        // only its Start on the first frame sees them.
        TruckScreen = screen.AddComponent<TruckScreenText>();
        TruckScreen.background = image;
        TruckScreen.textMesh = text.AddComponent<TextMeshProUGUI>();
        TruckScreen.textMesh.fontSize = 0.08f;

        ScreenOpen = new GameObject("Truck Screen Open").AddComponent<TruckScreenOpen>();
        ExtractionPoint extraction = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
        extraction.soundButton = new Sound { Sounds = new[] { AudioClip.Create("ExtractionButton", 1, 1, 22050, false) } };

        MainCamera = new GameObject("Main Camera").AddComponent<Camera>();
        MainCamera.gameObject.tag = "MainCamera";
        // Join places it at x = 3 × the players already listed; Stand below needs the
        // RoomVolumeCheck set after it.
        LocalPlayer = Join("Me");
        LocalPlayer.isLocal = true;
        LocalPlayer.RoomVolumeCheck = LocalPlayer.gameObject.AddComponent<RoomVolumeCheck>();
        PlayerAvatar.instance = LocalPlayer;
        // The player goes to (0, 0, -2) and the camera to (0, 1.6, -2) with no rotation, facing +z
        // at the screen two units ahead.
        Stand(2f, true);
    }

    public void OnEvent(EventData photonEvent)
    {
        // Events whose custom data is not an object[] are dropped silently.
        if (photonEvent.CustomData is object[] data)
        {
            Received.Add(data);
            Console.WriteLine($"[Photon] event {photonEvent.Code} [{string.Join(", ", data)}]");
        }
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Step(FrameTime);
    }

    /// <summary>A player with a PhotonView, a head, a body mesh, a flashlight and an inactive death head.</summary>
    public PlayerAvatar Join(string name)
    {
        var body = new GameObject(name);
        // With two players listed, the new one stands at (6, 0, 10).
        body.transform.position = new Vector3(3f * SemiFunc.PlayerGetList().Count, 0f, 10f);
        PlayerAvatar player = body.AddComponent<PlayerAvatar>();
        player.playerName = name;
        player.photonView = body.AddComponent<PhotonView>();
        player.photonView.ViewID = nextViewId++;
        player.playerAvatarVisuals = body.AddComponent<PlayerAvatarVisuals>();
        player.playerAvatarVisuals.headUpTransform = AddPart(body, "Head", new Vector3(0f, 1.6f, 0f), false).transform;
        player.playerAvatarVisuals.meshParent = AddPart(body, "Mesh", Vector3.zero, true);
        player.flashlightController = body.AddComponent<FlashlightController>();
        player.flashlightController.mesh = AddPart(body, "Flashlight", new Vector3(0.3f, 1.2f, 0.2f), true).GetComponent<MeshRenderer>();
        // It is built while active so its PlayerDeathHead gets Awake when added, then hidden until
        // SetDead shows it.
        GameObject head = AddPart(body, "Death Head", new Vector3(0f, 0.3f, 0.5f), false);
        player.playerDeathHead = head.AddComponent<PlayerDeathHead>();
        player.playerDeathHead.meshParent = AddPart(head, "Mesh", Vector3.zero, true);
        head.SetActive(false);
        return player;
    }

    private static GameObject AddPart(GameObject parent, string name, Vector3 at, bool mesh)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = at;
        if (mesh) part.AddComponent<MeshRenderer>();
        return part;
    }

    /// <summary>
    /// When names repeat, the first player of that name is used; an unknown name throws
    /// ArgumentException, which Run prints.
    /// </summary>
    public PlayerAvatar Player(string name) => SemiFunc.PlayerGetList().FirstOrDefault(p => p.playerName == name) ?? throw new ArgumentException("no player named " + name);

    public static void SetDead(PlayerAvatar player, bool dead)
    {
        player.isDisabled = dead;
        player.playerDeathHead.gameObject.SetActive(dead);
    }

    /// <summary>The local player stands that far in front of the screen, and the main camera at its eyes looks at the screen.</summary>
    public void Stand(float distance, bool inTruck)
    {
        LocalPlayer.transform.position = new Vector3(0f, 0f, -distance);
        LocalPlayer.RoomVolumeCheck.inTruck = inTruck;
        MainCamera.transform.position = new Vector3(0f, 1.6f, -distance);
        MainCamera.transform.rotation = Quaternion.identity;
    }

    /// <summary>
    /// Looks through the screen's whole tree, inactive objects included, and gives null when no
    /// object has that name.
    /// </summary>
    public GameObject Part(string name) => TruckScreen.gameObject.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name)?.gameObject;

    public void Look(string what)
    {
        // away points straight up, and power or switch aims from the camera at that button; any
        // other word, or a missing button, throws ArgumentException. The up hint is world forward.
        Vector3 direction = what == "away" ? Vector3.up
            : (Part(what == "power" ? "WELVOTO_PowerButton" : what == "switch" ? "WELVOTO_SwitchButton" : throw new ArgumentException("look power, switch or away"))
                ?? throw new ArgumentException("the monitor has no buttons")).transform.position - MainCamera.transform.position;
        MainCamera.transform.rotation = Quaternion.LookRotation(direction, Vector3.forward);
    }

    /// <summary>What the truck screen shows.</summary>
    public string Describe()
    {
        GameObject feed = Part("MonitorFeedPanel");
        // The badge reads white only when LiveBadge exists with a red of exactly 1; without it,
        // null compares unequal to 1 and gives grey.
        string badge = Part("LiveBadge")?.GetComponent<RawImage>().color.r == 1f ? "white" : "grey";
        return $"monitor: {(feed != null && feed.activeSelf ? "on" : "off")}\n"
            + $"name: {Part("NameText")?.GetComponent<TextMeshProUGUI>().text}\n"
            + $"badge: {badge}\n"
            + $"hint: {GUI.Labels.LastOrDefault() ?? "(none)"}\n"
            + $"renders: {Renders}, last from {LastRenderFrom}";
    }

    /// <summary>Runs one command, then a few frames; false on quit.</summary>
    public bool Run(string line)
    {
        // A blank line has no words, so the switch sees null and returns before any frames run.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case null: return true;
                case "quit": return false;
                case "join": Console.WriteLine($"{words[1]} joined, view id {Join(words[1]).photonView.ViewID}"); break;
                case "die": SetDead(Player(words[1]), true); break;
                case "revive": SetDead(Player(words[1]), false); break;
                case "leave": UnityEngine.Object.Destroy(Player(words[1]).gameObject); break;
                // stand 1.5 out puts the player 1.5 from the screen, outside the truck; no third
                // word, or any other word, keeps it inside.
                case "stand": Stand(float.Parse(words[1], CultureInfo.InvariantCulture), words.Length < 3 || words[2] != "out"); break;
                case "look": Look(words[1]); break;
                case "press": SemiFunc.Press(InputKey.Interact); break;
                // Only the first frame after the command sees the click, because Engine.Step
                // clears it at the end of each frame.
                case "click": Mouse.current.leftButton.wasPressedThisFrame = true; break;
                case "remote":
                    // remote on 2 sends event 177 with [True, 2], and any word but on sends false.
                    PhotonNetwork.RaiseEvent(177, new object[] { words[1] == "on", int.Parse(words[2]) }, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
                    break;
                case "takeoff": ScreenOpen.TruckScreenOpenStartLogic(); break;
                // wait 0.5 runs 30 frames and skips the three below; a negative time runs none.
                case "wait": Frames((int)Math.Round(float.Parse(words[1], CultureInfo.InvariantCulture) * 60f)); return true;
                case "screen": Console.WriteLine(Describe()); return true;
                default: Console.WriteLine("unknown command: " + words[0]); return true;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
        {
            // Only a missing word, a bad number or a rejected name gets here; any other exception
            // ends the program.
            Console.WriteLine("? " + (e is ArgumentException ? e.Message : "usage: see README.md"));
            return true;
        }
        // Lets the command's effect pass through Start, Update and OnGUI before the next prompt.
        Frames(3);
        return true;
    }
}

public static class Program
{
    public static void Main()
    {
        var scene = new GameScene(Path.Combine(AppContext.BaseDirectory, "plugins"));
        // Lets Start run before the first prompt.
        scene.Frames(3);
        Console.WriteLine("join NAME | die NAME | revive NAME | leave NAME | stand DISTANCE [out] | look power|switch|away | press | click | remote on|off VIEWID | takeoff | wait SECONDS | screen | quit");
        // The loop stops when standard input ends or quit makes Run return false.
        string line;
        do
        {
            Console.Write("> ");
        }
        while ((line = Console.ReadLine()) != null && scene.Run(line));
    }
}
