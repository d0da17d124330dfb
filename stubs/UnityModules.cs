// Stand-in for Unity's camera, light, texture, audio, physics, renderer, asset bundle and IMGUI
// modules, not Unity itself: nothing is drawn or played, but each call does what the plug-in relies on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, whose ray starts on the near clip plane, this ray starts at the camera's
    /// position.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    /// <summary>Render draws nothing: it calls onPreRender and onPostRender, as Unity does around a render.</summary>
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        public static Camera main => Engine.Find<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public RenderTexture targetTexture { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public void Render()
        {
            onPreRender?.Invoke(this);
            onPostRender?.Invoke(this);
        }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = targetTexture != null ? (float)targetTexture.width / targetTexture.height : (float)Screen.width / Screen.height;
            var local = new Vector3((pos.x * 2f - 1f) * tan * aspect, (pos.y * 2f - 1f) * tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip-chain arguments are ignored and no pixels are stored, unlike Unity,
        /// which allocates the texture's data.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Create always reports success and Release does nothing, unlike Unity, where they
        /// allocate and free the texture on the GPU.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the size from the PNG's header; the pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only a PNG signature is accepted here, while Unity's LoadImage also reads JPG data.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }

        private static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }

    public sealed class AudioClip : Object
    {
        private float[] data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] source, int offsetSamples)
        {
            Array.Copy(source, 0, data, offsetSamples, Math.Min(source.Length, data.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>The stand-in speaker: it writes a line naming what it plays.</summary>
    public sealed class AudioSource : Behaviour
    {
        /// <summary>
        /// No temporary GameObject with an AudioSource is made, unlike Unity.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            Console.WriteLine($"[Speaker] {clip.name} at {position}, volume {volume}");
        }
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }

        /// <summary>
        /// The base collider never reports a hit, unlike Unity, where every collider type can be
        /// raycast.
        /// </summary>
        public virtual bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return false;
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }

        /// <summary>A ray-box test in the collider's own space, where the ray's step is still one world unit.</summary>
        public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 origin = transform.InverseTransformPoint(ray.origin);
            Vector3 step = transform.InverseTransformPoint(ray.origin + ray.direction) - origin;
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float near = 0f, far = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(step[i]) < 1e-9f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - origin[i]) / step[i], t2 = (max[i] - origin[i]) / step[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            // Only distance and point are filled, while Unity also reports the hit collider and
            // the surface normal.
            hitInfo = new RaycastHit { distance = near, point = ray.origin + ray.direction * near };
            return true;
        }
    }

    /// <summary>Its bounds are a unit cube through the transform's position and scale.</summary>
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { }

    /// <summary>
    /// The placeholder format: a text file naming the assets it holds, one a line. An asset loaded
    /// from it is blank placeholder art, a bare GameObject of that name.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        internal static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        private string[] assetNames;

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded.ToArray();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path), assetNames = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray() };
            loaded.Add(bundle);
            return bundle;
        }

        public bool Contains(string name) => assetNames.Contains(name);

        public T LoadAsset<T>(string name) where T : Object => Contains(name) && typeof(T) == typeof(GameObject) ? (T)(Object)new GameObject(name) : null;

        /// <summary>
        /// The flag is ignored and assets already loaded stay alive, unlike Unity, which destroys
        /// them when the flag is true.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            loaded.Remove(this);
            destroyed = true;
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }

        internal GUIStyle() { }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    /// <summary>Nothing is drawn: the labels of the last OnGUI pass are kept for the host to read.</summary>
    public static class GUI
    {
        internal static readonly List<string> labels = new List<string>();

        public static GUISkin skin { get; } = new GUISkin();
        public static IReadOnlyList<string> Labels => labels;

        public static void Label(Rect position, string text, GUIStyle style) => labels.Add(text);
    }
}
