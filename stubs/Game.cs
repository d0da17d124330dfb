// Stand-in for the game's own classes that src/ names, not the game: plain holders of the fields the
// plug-in reads, with the methods it patches kept from inlining so Harmony can patch them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TruckScreenText : MonoBehaviour
{
    public RawImage background;
    public TextMeshProUGUI textMesh;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class TruckScreenOpen : MonoBehaviour
{
    /// <summary>Runs when the truck takes off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TruckScreenOpenStartLogic() { }
}

public class TruckController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartedScreamingGlobal() { }
}

public class TruckImpact : MonoBehaviour
{
    public TruckController controller;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public bool isDisabled;
    public bool isLocal;
    public string playerName;
    public PlayerDeathHead playerDeathHead;
    public PhotonView photonView;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerVisionTarget PlayerVisionTarget;
    public FlashlightController flashlightController;
}

public class PlayerDeathHead : MonoBehaviour
{
    public GameObject meshParent;
    public GameObject meshHeadParent;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform headUpTransform;
    public GameObject meshParent;
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class FlashlightController : MonoBehaviour
{
    public MeshRenderer mesh;
    public MeshRenderer meshShadows;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
}

public class ExtractionPoint : MonoBehaviour
{
    public Sound soundButton;
}

/// <summary>The stand-in speaker: Play writes a line naming what it plays.</summary>
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];

    public void Play(Vector3 position, float volumeMultiplier, float falloffMultiplier, float offscreenVolumeMultiplier, float offscreenFalloffMultiplier)
    {
        Console.WriteLine($"[Speaker] {string.Join(", ", Sounds.Select(s => s.name))} at {position}, volume {volumeMultiplier}");
    }
}

public enum InputKey { Jump, Interact, Grab }

public static class SemiFunc
{
    internal static readonly HashSet<InputKey> pressedKeys = new HashSet<InputKey>();

    /// <summary>The players in the game, in the order they joined.</summary>
    public static List<PlayerAvatar> PlayerGetList() => Engine.Find<PlayerAvatar>().ToList();

    public static bool InputDown(InputKey key) => pressedKeys.Contains(key);

    /// <summary>The host presses a key for one frame; the player loop releases it when the frame ends.</summary>
    public static void Press(InputKey key) => pressedKeys.Add(key);
}
