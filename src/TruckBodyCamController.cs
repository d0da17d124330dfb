/*
 * Renders a live view from a chosen player's head onto the truck's screen, with two world-space
 * bezel buttons to turn it on or off and to switch players. Start builds a disabled camera that
 * draws into a RenderTexture, a UI panel laid over the screen background, and the two buttons.
 * Each Update raycasts from the centre of the main camera to find a hovered button, animates
 * presses, and renders the current target on demand while the monitor is on, the truck has not
 * taken off and the local player is nearby. Toggling and switching change local state and send the
 * monitor flag plus the target's PhotonView ID to every client as a reliable Photon event, which
 * OnEvent applies. After OnTruckTakeoff runs, the monitor stays off and the feed stops.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace WELVOTO.TruckBodyCam;

/// <summary>
/// Implements IOnEventCallback so Photon delivers raised events to OnEvent, but only between the
/// registration in OnEnable and its removal in OnDisable.
/// </summary>
public sealed class TruckBodyCamController : MonoBehaviour, IOnEventCallback
{
    /// <summary>
    /// Both the sender (BroadcastSyncState) and the receiver (OnEvent) use this code, and OnEvent
    /// ignores events with any other code.
    /// </summary>
    private const byte SyncEventCode = 177;

    /// <summary>
    /// These are Harmony field-ref delegates for non-public fields, bound once when the class
    /// initialises and then called like functions, e.g. IsDisabledRef(p) reads p.isDisabled.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsDisabledRef = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> IsLocalRef = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isLocal");
    private static readonly AccessTools.FieldRef<PlayerAvatar, string> PlayerNameRef = AccessTools.FieldRefAccess<PlayerAvatar, string>("playerName");
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> DeathHeadRef = AccessTools.FieldRefAccess<PlayerAvatar, PlayerDeathHead>("playerDeathHead");
    private static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> InTruckRef = AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inTruck");

    /// <summary>
    /// Tint for the live badge whenever there is no watchable target.
    /// </summary>
    private static readonly Color DeadGrayColor = new Color(0.35f, 0.36f, 0.4f, 0.95f);
    private static readonly Color PowerOffCapColor = new Color(0.82f, 0.14f, 0.14f, 1f);
    private static readonly Color SwitchCapColor = new Color(0.16f, 0.48f, 0.86f, 1f);

    /// <summary>
    /// Holds the watchable players in PlayerGetList order. targetIndex points into this list, and
    /// RefreshCandidates rebuilds it, so indexes shift as players join, leave or die.
    /// </summary>
    private readonly List<PlayerAvatar> candidates = new List<PlayerAvatar>();
    /// <summary>
    /// Holds renderers switched off for a single bodyCam.Render call. Only renderers that were
    /// enabled get recorded, so restoring never turns on one that was already off.
    /// </summary>
    private readonly List<Renderer> hiddenRenderers = new List<Renderer>();

    private TruckScreenText truckScreen;
    private RectTransform monitorRoot;
    private GameObject feedContainer;
    private RawImage feedImage;
    private RawImage livePillBg;
    private TextMeshProUGUI nameText;
    private ButtonVisual powerButton;
    private ButtonVisual switchButton;
    private RenderTexture renderTexture;
    private GameObject camHost;
    private Camera bodyCam;
    private Light nightVisionLight;
    private Texture2D liveBadgeTex;
    private AudioClip fallbackClickClip;
    private ExtractionPoint cachedExtractionPoint;
    private bool isMonitorOn;
    /// <summary>
    /// Latched true by OnTruckTakeoff and never cleared; it blocks rendering and any attempt to
    /// turn the monitor back on.
    /// </summary>
    private bool tookOff;
    private int targetIndex;
    private PlayerAvatar currentTarget;
    /// <summary>
    /// A time on Time.unscaledTime. Setting it to 0 makes the next Update render at once, whatever
    /// the frame-rate limit.
    /// </summary>
    private float nextRenderTime;
    /// <summary>
    /// Recomputed at the start of every Update and read by OnGUI to decide which hint to draw.
    /// </summary>
    private HoveredButton hoveredButton;
    private GUIStyle infoTitleStyle;
    private GUIStyle infoShadowStyle;

    /// <summary>
    /// The most recent Awake wins. OnDestroy clears it only if it still points at this component.
    /// </summary>
    public static TruckBodyCamController Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        // SetupScreenUI and CreateWorldBezelButton rely on this component being on the same
        // object. Without it, no UI or buttons are built.
        truckScreen = GetComponent<TruckScreenText>();
    }

    private void OnEnable()
    {
        // Without this registration, OnEvent would never receive the sync events.
        PhotonNetwork.AddCallbackTarget(this);
    }

    private void OnDisable()
    {
        PhotonNetwork.RemoveCallbackTarget(this);
    }

    private void Start()
    {
        // The order matters: the badge texture and the render texture must exist before
        // SetupScreenUI assigns them to the RawImages.
        SetupSharedAssets();
        SetupCameraAndTexture();
        SetupScreenUI();
        RefreshCandidates();
        // The monitor starts on locally; no sync event is sent here.
        isMonitorOn = true;
        UpdateVisualState();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        if (powerButton?.Root != null)
        {
            Object.Destroy(powerButton.Root);
        }
        if (switchButton?.Root != null)
        {
            Object.Destroy(switchButton.Root);
        }
        // The camera host has no parent and is marked DontDestroyOnLoad, so it would outlive the
        // truck unless destroyed here.
        if (camHost != null)
        {
            Object.Destroy(camHost);
        }
        if (renderTexture != null)
        {
            // Release frees the GPU surface before the texture object itself is destroyed.
            renderTexture.Release();
            Object.Destroy(renderTexture);
        }
        if (liveBadgeTex != null)
        {
            Object.Destroy(liveBadgeTex);
        }
        if (fallbackClickClip != null)
        {
            Object.Destroy(fallbackClickClip);
        }
    }

    /// <summary>
    /// tookOff is set before the state check, so later toggles and incoming sync events cannot turn
    /// the monitor back on. No sync event is raised here.
    /// </summary>
    public void OnTruckTakeoff()
    {
        tookOff = true;
        if (isMonitorOn)
        {
            isMonitorOn = false;
            UpdateVisualState();
            Plugin.Log.LogInfo("Truck takeoff detected: monitor turned OFF.");
        }
    }

    /// <summary>
    /// Applies a payload of [monitorOn, targetViewId]. The sender raises the event to
    /// ReceiverGroup.All, so it also receives its own event and re-applies the same state.
    /// </summary>
    public void OnEvent(EventData photonEvent)
    {
        if (photonEvent.Code != SyncEventCode)
        {
            return;
        }
        object[] data = photonEvent.CustomData as object[];
        if (data == null || data.Length < 2)
        {
            return;
        }
        bool monitorOn = (bool)data[0];
        int targetViewId = (int)data[1];
        // After takeoff the received monitor flag is ignored, but the target can still change.
        if (!tookOff)
        {
            isMonitorOn = monitorOn;
        }
        // The list is rebuilt first so the view-ID lookup below matches against the current
        // players.
        RefreshCandidates();
        // The sender sends -1 when it has no target. That, any other non-positive ID, or an ID
        // with no matching candidate leaves the target that RefreshCandidates picked.
        if (targetViewId > 0)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                if (candidates[i] != null && candidates[i].photonView != null && candidates[i].photonView.ViewID == targetViewId)
                {
                    targetIndex = i;
                    currentTarget = candidates[i];
                    break;
                }
            }
        }
        // Forces the next Update to render the newly synced target at once.
        nextRenderTime = 0f;
        UpdateVisualState();
    }

    private void BroadcastSyncState()
    {
        // Outside a room nothing is sent, so the toggle affects only the local screen.
        if (!PhotonNetwork.InRoom)
        {
            return;
        }
        // Example: a target whose PhotonView ID is 1001, with the monitor on, gives the payload
        // {true, 1001}.
        int targetViewId = currentTarget != null && currentTarget.photonView != null ? currentTarget.photonView.ViewID : -1;
        object[] payload = new object[] { isMonitorOn, targetViewId };
        RaiseEventOptions options = new RaiseEventOptions { Receivers = ReceiverGroup.All };
        PhotonNetwork.RaiseEvent(SyncEventCode, payload, options, SendOptions.SendReliable);
    }

    private void SetupSharedAssets()
    {
        liveBadgeTex = LoadEmbeddedPng("WELVOTO.TruckBodyCam.live_badge.png");
        fallbackClickClip = BuildFallbackClickClip();
    }

    /// <summary>
    /// Returns null when the resource is missing. LoadImage resizes the texture to the PNG's own
    /// dimensions, so the initial 2×2 size does not last.
    /// </summary>
    private static Texture2D LoadEmbeddedPng(string resourceName)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
        {
            if (stream == null)
            {
                return null;
            }
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            ImageConversion.LoadImage(texture, bytes);
            return texture;
        }
    }

    /// <summary>
    /// Builds a short mono click at 22050 Hz. The 1212 samples last about 55 ms: a sine scaled by
    /// 0.45, multiplied by a decay of exp(-65t), then halved, so the peak stays under 0.225. At the
    /// last sample, t ≈ 0.0549 s, the envelope has fallen to about exp(-3.57) ≈ 0.028.
    /// </summary>
    private static AudioClip BuildFallbackClickClip()
    {
        int sampleCount = 1212;
        float[] samples = new float[sampleCount];
        for (int i = 0; i < sampleCount; i++)
        {
            float time = i / 22050f;
            float envelope = Mathf.Exp(-time * 65f);
            float wave = Mathf.Sin(5152.212f * time) * 0.45f;
            samples[i] = wave * envelope * 0.5f;
        }
        AudioClip clip = AudioClip.Create("WELVOTO_BtnClick", sampleCount, 1, 22050, false);
        clip.SetData(samples, 0);
        return clip;
    }

    private void SetupCameraAndTexture()
    {
        // Clamped to 64–1280 by 64–720; the default 256×144 passes through unchanged.
        int width = Mathf.Clamp(Plugin.ResolutionWidth.Value, 64, 1280);
        int height = Mathf.Clamp(Plugin.ResolutionHeight.Value, 64, 720);
        // The texture has a 16-bit depth buffer, so the camera can depth-test the scene it draws.
        renderTexture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32)
        {
            name = "WELVOTO_TruckBodyCam_RT",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        renderTexture.Create();

        camHost = new GameObject("WELVOTO_TruckBodyCam_Camera");
        // The host has no parent, so its position is set each render from the target's mount
        // alone.
        Object.DontDestroyOnLoad(camHost);
        bodyCam = camHost.AddComponent<Camera>();
        // The camera stays disabled so it draws only when RenderCurrentTarget calls Render by
        // hand.
        bodyCam.enabled = false;
        bodyCam.targetTexture = renderTexture;
        bodyCam.fieldOfView = Mathf.Clamp(Plugin.FieldOfView.Value, 40f, 110f);
        bodyCam.nearClipPlane = 0.08f;
        bodyCam.farClipPlane = 65f;
        bodyCam.useOcclusionCulling = false;
        bodyCam.allowHDR = true;
        bodyCam.allowMSAA = false;
        // Culling mask, background and clear flags are copied only if a main camera exists when
        // Start runs; otherwise Unity's camera defaults stay.
        if (Camera.main != null)
        {
            bodyCam.cullingMask = Camera.main.cullingMask;
            bodyCam.backgroundColor = Camera.main.backgroundColor;
            bodyCam.clearFlags = Camera.main.clearFlags;
        }

        // The light sits on the camera host, so it moves with the camera. It stays disabled except
        // during a body-cam render.
        nightVisionLight = camHost.AddComponent<Light>();
        nightVisionLight.type = LightType.Point;
        nightVisionLight.range = 10f;
        nightVisionLight.intensity = Mathf.Clamp(Plugin.NightVisionIntensity.Value, 0f, 3f);
        nightVisionLight.color = new Color(0.82f, 0.95f, 0.88f, 1f);
        nightVisionLight.shadows = LightShadows.None;
        nightVisionLight.enabled = false;
    }

    private void SetupScreenUI()
    {
        // If this returns early, no feed, label or buttons are built. Later code checks each for
        // null and skips it.
        if (truckScreen == null || truckScreen.background == null)
        {
            Plugin.Log.LogWarning("TruckScreenText.background not found; cannot attach monitor UI.");
            return;
        }
        RectTransform backgroundRect = truckScreen.background.rectTransform;
        Transform screenParent = backgroundRect.parent;
        TMP_FontAsset font = truckScreen.textMesh != null ? truckScreen.textMesh.font : null;
        // Uses the screen text's font size when it is positive, otherwise 6% of the background
        // height with a floor of 0.02, then multiplies by 0.58. Example: a text size of 0.1 gives
        // 0.058.
        float fontSize = (truckScreen.textMesh != null && truckScreen.textMesh.fontSize > 0.001f
            ? truckScreen.textMesh.fontSize
            : Mathf.Max(0.02f, backgroundRect.rect.height * 0.06f)) * 0.58f;

        GameObject rootObject = new GameObject("WELVOTO_TruckMonitorRoot", typeof(RectTransform));
        rootObject.transform.SetParent(screenParent, false);
        // As the last sibling, the overlay is drawn after the screen's existing UI, so it appears
        // on top.
        rootObject.transform.SetAsLastSibling();
        monitorRoot = rootObject.GetComponent<RectTransform>();
        // Copying the background's anchors, position, size, rotation and scale makes the overlay
        // cover exactly the same area.
        monitorRoot.anchorMin = backgroundRect.anchorMin;
        monitorRoot.anchorMax = backgroundRect.anchorMax;
        monitorRoot.anchoredPosition = backgroundRect.anchoredPosition;
        monitorRoot.sizeDelta = backgroundRect.sizeDelta;
        monitorRoot.localRotation = backgroundRect.localRotation;
        monitorRoot.localScale = backgroundRect.localScale;
        // The overlay is moved 0.002 along local z so it does not lie in the same plane as the
        // background.
        monitorRoot.localPosition = new Vector3(backgroundRect.localPosition.x, backgroundRect.localPosition.y, backgroundRect.localPosition.z - 0.002f);

        feedContainer = new GameObject("MonitorFeedPanel", typeof(RectTransform));
        feedContainer.transform.SetParent(monitorRoot, false);
        RectTransform feedRect = feedContainer.GetComponent<RectTransform>();
        // The feed leaves the bottom 17.5% of the screen uncovered and overhangs the left, right
        // and top edges by 1%.
        feedRect.anchorMin = new Vector2(-0.01f, 0.175f);
        feedRect.anchorMax = new Vector2(1.01f, 1.01f);
        feedRect.offsetMin = Vector2.zero;
        feedRect.offsetMax = Vector2.zero;

        GameObject feedObject = new GameObject("FeedRawImage", typeof(RectTransform));
        feedObject.transform.SetParent(feedContainer.transform, false);
        RectTransform feedImageRect = feedObject.GetComponent<RectTransform>();
        feedImageRect.anchorMin = Vector2.zero;
        feedImageRect.anchorMax = Vector2.one;
        feedImageRect.offsetMin = Vector2.zero;
        feedImageRect.offsetMax = Vector2.zero;
        feedImage = feedObject.AddComponent<RawImage>();
        feedImage.texture = renderTexture;
        // The UV rect crops 1% from each edge of the rendered image.
        feedImage.uvRect = new Rect(0.01f, 0.01f, 0.98f, 0.98f);
        feedImage.color = Color.white;
        feedImage.raycastTarget = false;

        GameObject badgeRow = new GameObject("LiveBadgeRow", typeof(RectTransform));
        badgeRow.transform.SetParent(feedContainer.transform, false);
        RectTransform badgeRowRect = badgeRow.GetComponent<RectTransform>();
        // A thin strip near the top of the feed holds the badge in its left 12% and the name from
        // 14% to 95%.
        badgeRowRect.anchorMin = new Vector2(0.055f, 0.87f);
        badgeRowRect.anchorMax = new Vector2(0.75f, 0.918f);
        badgeRowRect.offsetMin = Vector2.zero;
        badgeRowRect.offsetMax = Vector2.zero;

        GameObject badgeObject = new GameObject("LiveBadge", typeof(RectTransform));
        badgeObject.transform.SetParent(badgeRow.transform, false);
        RectTransform badgeRect = badgeObject.GetComponent<RectTransform>();
        badgeRect.anchorMin = new Vector2(0f, 0f);
        badgeRect.anchorMax = new Vector2(0.12f, 1f);
        badgeRect.offsetMin = Vector2.zero;
        badgeRect.offsetMax = Vector2.zero;
        livePillBg = badgeObject.AddComponent<RawImage>();
        livePillBg.texture = liveBadgeTex;
        livePillBg.color = Color.white;
        livePillBg.raycastTarget = false;

        GameObject nameHolder = new GameObject("NameHolder", typeof(RectTransform));
        nameHolder.transform.SetParent(badgeRow.transform, false);
        RectTransform nameHolderRect = nameHolder.GetComponent<RectTransform>();
        nameHolderRect.anchorMin = new Vector2(0.14f, 0f);
        nameHolderRect.anchorMax = new Vector2(0.95f, 1f);
        nameHolderRect.offsetMin = Vector2.zero;
        nameHolderRect.offsetMax = Vector2.zero;
        nameText = CreateLabel(nameHolder.transform, "NameText", font, fontSize, TextAlignmentOptions.MidlineLeft);
        nameText.rectTransform.anchorMin = Vector2.zero;
        nameText.rectTransform.anchorMax = Vector2.one;
        nameText.margin = Vector4.zero;

        // GetWorldCorners returns the corners in the order bottom-left, top-left, top-right,
        // bottom-right, which is why indices 0, 1 and 3 are used.
        Vector3[] corners = new Vector3[4];
        backgroundRect.GetWorldCorners(corners);
        Vector3 bottomLeft = corners[0];
        Vector3 topLeft = corners[1];
        Vector3 bottomRight = corners[3];
        Vector3 right = (bottomRight - bottomLeft).normalized;
        Vector3 up = (topLeft - bottomLeft).normalized;
        // A UI surface faces along its negative forward axis, so this vector points out of the
        // screen toward the viewer.
        Vector3 outward = -backgroundRect.forward;
        float screenWidth = Vector3.Distance(bottomLeft, bottomRight);
        float screenHeight = Vector3.Distance(bottomLeft, topLeft);
        Quaternion buttonRotation = Quaternion.LookRotation(-outward, up);
        // The buttons sit at 80% and 89% of the screen width, 17.8% up from the bottom, and 0.088
        // units out from the surface.
        Vector3 powerPos = bottomLeft + right * (screenWidth * 0.8f) + up * (screenHeight * 0.178f) + outward * 0.088f;
        Vector3 switchPos = bottomLeft + right * (screenWidth * 0.89f) + up * (screenHeight * 0.178f) + outward * 0.088f;
        // Example: a screen height of 1.0 gives 0.115, which is inside the 0.085–0.16 clamp, times
        // 0.7 = 0.0805. Any height under about 0.74 hits the 0.085 floor and gives 0.0595.
        float buttonSize = Mathf.Clamp(screenHeight * 0.115f, 0.085f, 0.16f) * 0.7f;
        powerButton = CreateWorldBezelButton("WELVOTO_PowerButton", powerPos, buttonRotation, outward, buttonSize, PowerOffCapColor);
        switchButton = CreateWorldBezelButton("WELVOTO_SwitchButton", switchPos, buttonRotation, outward, buttonSize, SwitchCapColor);
    }

    /// <summary>
    /// Clones the confirm-button prefab, strips it down to meshes, scales it so its largest
    /// dimension equals size, turns it to face out of the screen, and puts a trigger collider on
    /// the root for raycasts. It returns null when the prefab is missing, and
    /// UpdateButtonInteraction then stays idle because it needs both colliders.
    /// </summary>
    private ButtonVisual CreateWorldBezelButton(string name, Vector3 worldPos, Quaternion worldRot, Vector3 outDir, float size, Color capColor)
    {
        GameObject root = new GameObject(name);
        root.transform.SetParent(truckScreen.transform, true);
        root.transform.position = worldPos;
        root.transform.rotation = worldRot;
        root.transform.localScale = Vector3.one;

        GameObject prefab = Plugin.GetConfirmButtonPrefab();
        if (prefab == null)
        {
            Plugin.Log.LogError(name + ": ConfirmButtonPrefab is null!");
            return null;
        }

        GameObject visual = Object.Instantiate(prefab);
        visual.name = "ConfirmButtonVisual";
        visual.transform.position = worldPos;
        visual.transform.rotation = Quaternion.identity;
        visual.transform.localScale = Vector3.one;

        Transform buttonTransform = null;
        // Activates every child of the clone. A child named "Button Visual" with a MeshRenderer is
        // preferred; a child named "Button" is used only while no match has been found yet.
        foreach (Transform child in visual.GetComponentsInChildren<Transform>(true))
        {
            child.gameObject.SetActive(true);
            if (child.name.Equals("Button Visual", System.StringComparison.OrdinalIgnoreCase) && child.GetComponent<MeshRenderer>() != null)
            {
                buttonTransform = child;
            }
            else if (buttonTransform == null && child.name.Equals("Button", System.StringComparison.OrdinalIgnoreCase) && child.GetComponent<MeshRenderer>() != null)
            {
                buttonTransform = child;
            }
        }

        // Every component except transforms and mesh filters or renderers is removed.
        // DestroyImmediate removes them at once, before the renderer and bounds queries below;
        // Destroy would wait until the end of the frame.
        foreach (Component component in visual.GetComponentsInChildren<Component>(true))
        {
            if (component != null && !(component is Transform) && !(component is MeshFilter) && !(component is MeshRenderer) && !(component is SkinnedMeshRenderer))
            {
                Object.DestroyImmediate(component);
            }
        }

        MeshRenderer[] meshRenderers = visual.GetComponentsInChildren<MeshRenderer>(true);
        // With more than two renderers, the object of the largest-volume renderer is removed,
        // unless it is the chosen button or has "button" in its name. With two or fewer renderers,
        // nothing is removed.
        if (meshRenderers.Length > 2)
        {
            MeshRenderer largest = null;
            float largestVolume = -1f;
            for (int i = 0; i < meshRenderers.Length; i++)
            {
                MeshRenderer meshRenderer = meshRenderers[i];
                if (meshRenderer == null)
                {
                    continue;
                }
                Vector3 boundsSize = meshRenderer.bounds.size;
                float volume = boundsSize.x * boundsSize.y * boundsSize.z;
                if (meshRenderer.transform != buttonTransform && meshRenderer.name.IndexOf("button", System.StringComparison.OrdinalIgnoreCase) < 0 && volume > largestVolume)
                {
                    largestVolume = volume;
                    largest = meshRenderer;
                }
            }
            if (largest != null)
            {
                Object.DestroyImmediate(largest.gameObject);
            }
        }

        Bounds bounds = CalculateMeshBounds(visual);
        float maxExtent = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
        // The scale makes the largest bounds dimension equal size. Example: a 0.5-unit mesh with
        // size 0.0805 gets a scale of 0.161. Bounds of 0.001 or less use size directly.
        float scale = maxExtent > 0.001f ? size / maxExtent : size;

        GameObject pivot = new GameObject("CenterPivot");
        pivot.transform.SetParent(root.transform, false);
        pivot.transform.localPosition = Vector3.zero;
        pivot.transform.localRotation = Quaternion.identity;
        pivot.transform.localScale = Vector3.one;
        visual.transform.SetParent(pivot.transform, true);
        // The pivot's origin is worldPos. Shifting the clone so its bounds centre lands there
        // makes the pivot's scale and rotations act around the mesh centre.
        visual.transform.position += worldPos - bounds.center;
        pivot.transform.localScale = Vector3.one * scale;

        if (buttonTransform != null)
        {
            Vector3 buttonUp = buttonTransform.up;
            if (buttonUp.sqrMagnitude > 0.01f)
            {
                // Turns the pivot so the button mesh's up axis points out of the screen. The next
                // line then spins it 180° about that outward axis.
                pivot.transform.rotation = Quaternion.FromToRotation(buttonUp, outDir) * pivot.transform.rotation;
            }
        }
        pivot.transform.Rotate(outDir, 180f, Space.World);

        BoxCollider collider = root.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        // The trigger box is 1.3 times the button size across and 0.9 times deep, centred on the
        // root, so the hit area is a little larger than the mesh.
        collider.size = new Vector3(size * 1.3f, size * 1.3f, size * 0.9f);
        collider.center = Vector3.zero;

        // The press animation squashes the found button mesh, or the whole pivot if none was
        // found. The base scale is captured here so it can be restored.
        Transform pressTarget = buttonTransform != null ? buttonTransform : pivot.transform;
        return new ButtonVisual
        {
            Root = root,
            VisualTransform = pressTarget,
            BaseVisualScale = pressTarget.localScale,
            Collider = collider
        };
    }

    /// <summary>
    /// Returns the world-space union of all mesh renderer bounds. With no renderers it returns a
    /// 1-unit box at the root, which makes the caller's scale equal size.
    /// </summary>
    private static Bounds CalculateMeshBounds(GameObject root)
    {
        MeshRenderer[] meshRenderers = root.GetComponentsInChildren<MeshRenderer>(true);
        if (meshRenderers.Length == 0)
        {
            return new Bounds(root.transform.position, Vector3.one);
        }
        Bounds bounds = meshRenderers[0].bounds;
        for (int i = 1; i < meshRenderers.Length; i++)
        {
            bounds.Encapsulate(meshRenderers[i].bounds);
        }
        return bounds;
    }

    /// <summary>
    /// Creates a label that fills its parent. Auto-sizing shrinks long text down to 25% of fontSize
    /// but never grows it past fontSize.
    /// </summary>
    private static TextMeshProUGUI CreateLabel(Transform parent, string name, TMP_FontAsset font, float fontSize, TextAlignmentOptions align)
    {
        GameObject labelObject = new GameObject(name, typeof(RectTransform));
        labelObject.transform.SetParent(parent, false);
        RectTransform rect = labelObject.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        TextMeshProUGUI label = labelObject.AddComponent<TextMeshProUGUI>();
        if (font != null)
        {
            label.font = font;
        }
        label.fontSize = fontSize;
        label.enableAutoSizing = true;
        label.fontSizeMin = fontSize * 0.25f;
        label.fontSizeMax = fontSize;
        label.alignment = align;
        label.color = Color.white;
        label.raycastTarget = false;
        return label;
    }

    private void Update()
    {
        // Button handling runs before the checks below, so the buttons still react while the
        // monitor is off or after takeoff.
        UpdateButtonInteraction();
        AnimateButtonPress(powerButton);
        AnimateButtonPress(switchButton);
        if (!isMonitorOn || tookOff)
        {
            return;
        }
        // Avoids render cost when the local player is neither in the truck nor within 16 units of
        // it.
        if (!IsLocalPlayerNearTruck())
        {
            return;
        }
        int frameRate = Plugin.FrameRate.Value;
        // Zero or less, the default, renders every frame. Otherwise the rate is clamped to 1–240; a
        // rate of 24 renders about every 41.7 ms on unscaled time, so slowed or paused time does
        // not stall the feed.
        if (frameRate <= 0)
        {
            RenderCurrentTarget();
            return;
        }
        float fps = Mathf.Clamp(frameRate, 1, 240);
        if (Time.unscaledTime >= nextRenderTime)
        {
            nextRenderTime = Time.unscaledTime + 1f / fps;
            RenderCurrentTarget();
        }
    }

    /// <summary>
    /// PressTimer counts down from 0.22 s on unscaled time while the vertical scale rises linearly
    /// from 48% to 100% of base. Example: with 0.11 s left, progress is 0.5 and squash is 0.74.
    /// </summary>
    private static void AnimateButtonPress(ButtonVisual btn)
    {
        if (btn == null || btn.VisualTransform == null)
        {
            return;
        }
        if (btn.PressTimer > 0f)
        {
            btn.PressTimer = Mathf.Max(0f, btn.PressTimer - Time.unscaledDeltaTime);
            float progress = 1f - btn.PressTimer / 0.22f;
            float squash = Mathf.Lerp(0.48f, 1f, progress);
            btn.VisualTransform.localScale = new Vector3(btn.BaseVisualScale.x, btn.BaseVisualScale.y * squash, btn.BaseVisualScale.z);
            return;
        }
        // Once the timer reaches zero, the exact base scale is restored, but only when it differs.
        if (btn.VisualTransform.localScale != btn.BaseVisualScale)
        {
            btn.VisualTransform.localScale = btn.BaseVisualScale;
        }
    }

    private void UpdateButtonInteraction()
    {
        // Reset every frame, so OnGUI shows no hint unless a button is hit this frame.
        hoveredButton = HoveredButton.None;
        Camera mainCam = Camera.main;
        if (mainCam == null || powerButton?.Collider == null || switchButton?.Collider == null)
        {
            return;
        }
        float maxDistance = Mathf.Clamp(Plugin.MaxInteractDistance.Value, 1.5f, 10f);
        // The ray goes through the centre of the view, where the player is aiming.
        Ray ray = mainCam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        bool powerHit = powerButton.Collider.Raycast(ray, out RaycastHit powerInfo, maxDistance);
        bool switchHit = switchButton.Collider.Raycast(ray, out RaycastHit switchInfo, maxDistance);
        // The nearer hit wins; on equal distance the power button wins.
        if (powerHit && (!switchHit || powerInfo.distance <= switchInfo.distance))
        {
            hoveredButton = HoveredButton.Power;
        }
        else if (switchHit)
        {
            hoveredButton = HoveredButton.Switch;
        }

        if (hoveredButton == HoveredButton.None)
        {
            return;
        }
        // Either the game's interact input or a left mouse click counts as a press this frame.
        bool pressed = SemiFunc.InputDown(InputKey.Interact)
            || (UnityEngine.InputSystem.Mouse.current != null && UnityEngine.InputSystem.Mouse.current.leftButton.wasPressedThisFrame);
        if (!pressed)
        {
            return;
        }
        if (hoveredButton == HoveredButton.Power)
        {
            powerButton.PressTimer = 0.22f;
            PlayButtonSound(powerButton.Root.transform.position);
            ToggleMonitor();
            return;
        }
        if (hoveredButton == HoveredButton.Switch)
        {
            switchButton.PressTimer = 0.22f;
            PlayButtonSound(switchButton.Root.transform.position);
            SwitchNextTarget();
        }
    }

    /// <summary>
    /// After takeoff this only forces the monitor off and sends no sync event.
    /// </summary>
    private void ToggleMonitor()
    {
        if (tookOff)
        {
            isMonitorOn = false;
            UpdateVisualState();
            return;
        }
        isMonitorOn = !isMonitorOn;
        if (isMonitorOn)
        {
            // Turning the monitor on refreshes the target list and forces an immediate render, so
            // the feed does not show an old frame.
            RefreshCandidates();
            nextRenderTime = 0f;
        }
        UpdateVisualState();
        BroadcastSyncState();
    }

    private void SwitchNextTarget()
    {
        // RefreshCandidates first sets targetIndex to the current target's position in the new
        // list, so the step below always moves on from the current target.
        RefreshCandidates();
        if (candidates.Count == 0)
        {
            currentTarget = null;
            UpdateVisualState();
            BroadcastSyncState();
            return;
        }
        // The index wraps around. Example: with 3 candidates and targetIndex 2, the next index is
        // 0.
        targetIndex = (targetIndex + 1) % candidates.Count;
        currentTarget = candidates[targetIndex];
        nextRenderTime = 0f;
        UpdateVisualState();
        BroadcastSyncState();
    }

    /// <summary>
    /// Rebuilds candidates and keeps currentTarget and targetIndex consistent with the list. The
    /// first pass honours IncludeLocalPlayer. If that leaves no one, a second pass also admits the
    /// local player, so a player who is alone still sees a feed.
    /// </summary>
    private void RefreshCandidates()
    {
        candidates.Clear();
        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        if (players == null)
        {
            // A null player list clears the target but keeps targetIndex for later.
            currentTarget = null;
            return;
        }
        bool includeLocal = Plugin.IncludeLocalPlayer.Value;
        for (int i = 0; i < players.Count; i++)
        {
            PlayerAvatar player = players[i];
            if (IsPlayerWatchable(player) && (includeLocal || !IsLocalRef(player)))
            {
                candidates.Add(player);
            }
        }
        if (candidates.Count == 0)
        {
            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar player = players[i];
                if (IsPlayerWatchable(player))
                {
                    candidates.Add(player);
                }
            }
        }
        if (candidates.Count == 0)
        {
            currentTarget = null;
            targetIndex = 0;
            return;
        }
        // The current target is kept if it is still listed. Otherwise the old index is clamped:
        // for example, index 3 with 2 candidates becomes 1.
        if (currentTarget != null)
        {
            int index = candidates.IndexOf(currentTarget);
            if (index >= 0)
            {
                targetIndex = index;
                return;
            }
        }
        targetIndex = Mathf.Clamp(targetIndex, 0, candidates.Count - 1);
        currentTarget = candidates[targetIndex];
    }

    /// <summary>
    /// A player is watchable when not disabled, or when disabled but their death head object is
    /// active in the hierarchy.
    /// </summary>
    private static bool IsPlayerWatchable(PlayerAvatar p)
    {
        if (p == null)
        {
            return false;
        }
        if (!IsDisabledRef(p))
        {
            return true;
        }
        PlayerDeathHead deathHead = DeathHeadRef(p);
        return deathHead != null && deathHead.gameObject.activeInHierarchy;
    }

    private bool IsLocalPlayerNearTruck()
    {
        // With no local avatar, rendering goes ahead.
        PlayerAvatar localPlayer = PlayerAvatar.instance;
        if (localPlayer == null)
        {
            return true;
        }
        if (localPlayer.RoomVolumeCheck != null && InTruckRef(localPlayer.RoomVolumeCheck))
        {
            return true;
        }
        return Vector3.Distance(localPlayer.transform.position, transform.position) <= 16f;
    }

    /// <summary>
    /// Points the camera from the target's mount, hides the target's own head meshes, briefly
    /// lights the scene, renders one frame into the texture, and then undoes the hiding and
    /// lighting.
    /// </summary>
    private void RenderCurrentTarget()
    {
        if (bodyCam == null || renderTexture == null)
        {
            return;
        }
        // If the target is no longer watchable, a new one is picked and the screen label is
        // updated before giving up.
        if (!IsPlayerWatchable(currentTarget))
        {
            RefreshCandidates();
            UpdateVisualState();
        }
        if (!IsPlayerWatchable(currentTarget))
        {
            return;
        }
        Transform mount = ResolveCameraMount(currentTarget, out Vector3 localOffset);
        if (mount == null)
        {
            return;
        }
        bodyCam.transform.position = mount.TransformPoint(localOffset);
        bodyCam.transform.rotation = mount.rotation;
        hiddenRenderers.Clear();
        // Hides the target's own head and flashlight meshes, which sit at the camera position and
        // would otherwise block the view.
        HideTargetHeadRenderers(currentTarget);
        bool useNightVision = nightVisionLight != null && Plugin.NightVisionIntensity.Value > 0.01f;
        if (useNightVision)
        {
            nightVisionLight.intensity = Mathf.Clamp(Plugin.NightVisionIntensity.Value, 0f, 3f);
            nightVisionLight.enabled = true;
        }
        // The finally block turns the light off and brings the renderers back even if Render
        // throws.
        try
        {
            bodyCam.Render();
        }
        finally
        {
            if (useNightVision)
            {
                nightVisionLight.enabled = false;
            }
            RestoreHiddenRenderers();
        }
    }

    /// <summary>
    /// Picks a mount in this order: the active death head of a disabled player, the main camera for
    /// the local player, the head-up transform, the vision transform, and finally the root raised
    /// 1.45 units. Each case uses a small forward offset.
    /// </summary>
    private static Transform ResolveCameraMount(PlayerAvatar target, out Vector3 localOffset)
    {
        PlayerDeathHead deathHead = DeathHeadRef(target);
        if (IsDisabledRef(target) && deathHead != null && deathHead.gameObject.activeInHierarchy)
        {
            localOffset = new Vector3(0f, 0.02f, 0.16f);
            return deathHead.transform;
        }
        if (IsLocalRef(target) && Camera.main != null)
        {
            localOffset = new Vector3(0f, 0f, 0.12f);
            return Camera.main.transform;
        }
        if (target.playerAvatarVisuals != null && target.playerAvatarVisuals.headUpTransform != null)
        {
            localOffset = new Vector3(0f, 0.04f, 0.15f);
            return target.playerAvatarVisuals.headUpTransform;
        }
        if (target.PlayerVisionTarget != null && target.PlayerVisionTarget.VisionTransform != null)
        {
            localOffset = new Vector3(0f, 0.04f, 0.15f);
            return target.PlayerVisionTarget.VisionTransform;
        }
        localOffset = new Vector3(0f, 1.45f, 0.15f);
        return target.transform;
    }

    private void HideTargetHeadRenderers(PlayerAvatar target)
    {
        PlayerDeathHead deathHead = DeathHeadRef(target);
        // For a disabled player, the death head meshes are hidden whether or not the head object
        // is active.
        if (IsDisabledRef(target) && deathHead != null)
        {
            HideRenderersIn(deathHead.meshParent);
            HideRenderersIn(deathHead.meshHeadParent);
            return;
        }
        if (target.playerAvatarVisuals != null)
        {
            HideRenderersIn(target.playerAvatarVisuals.meshParent);
        }
        if (target.flashlightController != null)
        {
            HideSingleRenderer(target.flashlightController.mesh);
            HideSingleRenderer(target.flashlightController.meshShadows);
        }
    }

    private void HideSingleRenderer(Renderer r)
    {
        if (r != null && r.enabled)
        {
            r.enabled = false;
            hiddenRenderers.Add(r);
        }
    }

    private void HideRenderersIn(GameObject root)
    {
        if (root == null)
        {
            return;
        }
        // Passing false skips renderers on inactive objects, which would not be drawn anyway.
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
        for (int i = 0; i < renderers.Length; i++)
        {
            HideSingleRenderer(renderers[i]);
        }
    }

    private void RestoreHiddenRenderers()
    {
        for (int i = 0; i < hiddenRenderers.Count; i++)
        {
            if (hiddenRenderers[i] != null)
            {
                hiddenRenderers[i].enabled = true;
            }
        }
        hiddenRenderers.Clear();
    }

    private void PlayButtonSound(Vector3 pos)
    {
        // The first ExtractionPoint found is cached. While none exists, the search repeats on each
        // press.
        if (cachedExtractionPoint == null)
        {
            cachedExtractionPoint = Object.FindAnyObjectByType<ExtractionPoint>();
        }
        if (cachedExtractionPoint != null && cachedExtractionPoint.soundButton != null)
        {
            cachedExtractionPoint.soundButton.Play(pos, 1f, 1f, 1f, 1f);
            return;
        }
        // Without an extraction-point sound, the synthesised click plays at volume 0.7.
        if (fallbackClickClip != null)
        {
            AudioSource.PlayClipAtPoint(fallbackClickClip, pos, 0.7f);
        }
    }

    private void UpdateVisualState()
    {
        if (feedContainer != null)
        {
            // The feed shows only while the monitor is on and the truck has not taken off; the
            // button meshes stay visible either way.
            feedContainer.SetActive(isMonitorOn && !tookOff);
        }
        // With no watchable target, the badge turns gray and the label shows a waiting message. A
        // dead but watchable target gets a suffix after its name.
        bool watchable = IsPlayerWatchable(currentTarget);
        bool dead = watchable && IsDisabledRef(currentTarget);
        string displayName = GetTargetDisplayName();
        if (livePillBg != null)
        {
            livePillBg.color = watchable ? Color.white : DeadGrayColor;
        }
        if (nameText != null)
        {
            nameText.text = watchable ? (dead ? displayName + " (阵亡)" : displayName) : "等待队友";
        }
    }

    /// <summary>
    /// Names are cut to 10 characters, so a 14-character name keeps its first 10. With no target,
    /// or a blank name, a fixed label is used; the blank-name label depends on whether the target
    /// is the local player.
    /// </summary>
    private string GetTargetDisplayName()
    {
        if (currentTarget == null)
        {
            return "无";
        }
        string name = PlayerNameRef(currentTarget);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = IsLocalRef(currentTarget) ? "自己" : "队友";
        }
        if (name.Length <= 10)
        {
            return name;
        }
        return name.Substring(0, 10);
    }

    private void OnGUI()
    {
        if (hoveredButton == HoveredButton.None)
        {
            return;
        }
        // The styles are built lazily here because GUI.skin can only be read inside OnGUI.
        if (infoTitleStyle == null)
        {
            infoTitleStyle = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 18,
                fontStyle = FontStyle.Bold
            };
            infoTitleStyle.normal.textColor = Color.white;
            infoShadowStyle = new GUIStyle(infoTitleStyle);
            infoShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
        }
        string label = hoveredButton == HoveredButton.Power ? "监控开关" : "切换视角 (" + GetTargetDisplayName() + ")";
        float width = 320f;
        float height = 30f;
        // The hint is 320×30 px, centred horizontally, with its top at 54% of the screen height in
        // GUI coordinates, which grow downward.
        Rect rect = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.54f, width, height);
        // A shadow copy is drawn first, offset by one pixel, and the white label is drawn over it.
        GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, width, height), label, infoShadowStyle);
        GUI.Label(rect, label, infoTitleStyle);
    }

    /// <summary>
    /// Holds the parts of a bezel button that the interaction and animation code use together.
    /// </summary>
    private sealed class ButtonVisual
    {
        public GameObject Root;
        public Transform VisualTransform;
        public Vector3 BaseVisualScale;
        public BoxCollider Collider;
        /// <summary>
        /// Seconds left in the press animation; 0 means the button is at rest.
        /// </summary>
        public float PressTimer;
    }

    private enum HoveredButton
    {
        None = 0,
        Power = 1,
        Switch = 2
    }
}
