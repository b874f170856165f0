// Stand-in for the engine's player loop and services: Engine steps frames (Start, FixedUpdate,
// Update, coroutines, LateUpdate), and Time, Input, SystemInfo, PlayerPrefs (kept in a file),
// AssetBundle (a text file of object names), textures, sprites and PNG size reading.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Direct3D11, OpenGLCore, Vulkan }
}

namespace UnityEngine
{
    /// <summary>The stand-in's frame loop. Hosts and tests call Step to advance the world.</summary>
    public static class Engine
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        public static int FrameCount { get; private set; }

        internal static void Register(GameObject go) => Objects.Add(go);
        internal static void Unregister(GameObject go) => Objects.Remove(go);

        public static IEnumerable<GameObject> SceneObjects => Objects.Where(o => o && o.transform != null);

        public static void Step(float dt = 0.02f)
        {
            FrameCount++;
            Time.Advance(dt);
            foreach (Component c in Live())
            {
                if (!c._started && IsRunning(c)) { c._started = true; Call(c, "Start"); }
            }
            // Each Step here runs FixedUpdate exactly once, at the same rate as Update, whereas
            // Unity runs FixedUpdate on its own fixed timestep, so a frame can have zero or
            // several calls.
            CallAll("FixedUpdate");
            CallAll("Update");
            foreach (MonoBehaviour mb in Live().OfType<MonoBehaviour>())
            {
                if (mb._coroutines == null) continue;
                foreach (Coroutine co in mb._coroutines.ToArray()) if (IsRunning(mb)) Advance(mb, co);
            }
            CallAll("LateUpdate");
            Input.EndFrame();
        }

        /// <summary>Each phase takes a fresh list, so objects created in an earlier phase join this one.</summary>
        private static void CallAll(string method)
        {
            foreach (Component c in Live()) if (IsRunning(c)) Call(c, method);
        }

        public static void Run(int frames, float dt = 0.02f)
        {
            for (int i = 0; i < frames; i++) Step(dt);
        }

        public static void RunSeconds(float seconds, float dt = 0.02f) => Run((int)Math.Ceiling(seconds / dt - 1e-4), dt);

        private static List<Component> Live() =>
            Objects.Where(o => o && o.transform != null && o.activeInHierarchy).SelectMany(o => o.Components.ToArray()).ToList();

        private static bool IsRunning(Component c) => c && c._awoken && c.gameObject.activeInHierarchy && (c is not Behaviour b || b.enabled);

        internal static void Awake(Component c)
        {
            if (c._awoken) return;
            c._awoken = true;
            Call(c, "Awake");
        }

        internal static void AwakeHierarchy(GameObject go)
        {
            foreach (Component c in go.GetComponentsInChildren<Component>(false)) Awake(c);
        }

        internal static void OnDestroy(Component c)
        {
            if (c._awoken && c) Call(c, "OnDestroy");
        }

        internal static void Advance(MonoBehaviour owner, Coroutine co)
        {
            if (co.LastFrame == FrameCount && co.Started) return;
            if (co.Wait is WaitForSeconds w && Time.time < w.Until) return;
            if (co.Wait is WaitForSecondsRealtime r && Time.unscaledTime < r.Until) return;
            co.Started = true;
            co.LastFrame = FrameCount;
            if (!co.Routine.MoveNext())
            {
                owner._coroutines.Remove(co);
                return;
            }
            co.Wait = co.Routine.Current;
            if (co.Wait is WaitForSeconds ws) ws.Until = Time.time + ws.Seconds;
            if (co.Wait is WaitForSecondsRealtime wr) wr.Until = Time.unscaledTime + wr.Seconds;
        }

        private static void Call(Component c, string method)
        {
            Type type = c.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Methods[(type, method)] = info;
            }
            if (info == null) return;
            try
            {
                info.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine($"[Engine] {type.Name}.{method} threw: {e.InnerException}");
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// In this stub the fixed step always equals the last frame's delta. In Unity,
        /// fixedDeltaTime is a separate, settable interval that frame length does not change.
        /// </summary>
        public static float fixedDeltaTime => deltaTime;
        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            // Unscaled time always advances with scaled time because this stub has no timeScale.
            // In Unity, time and deltaTime follow Time.timeScale and unscaledTime does not.
            unscaledTime += dt;
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2
    }

    public enum CursorLockMode { None, Locked, Confined }

    public enum TextureFormat { RGB24, RGBA32 }

    /// <summary>Keyboard and mouse state. Press/Release and the mouse calls are the stand-in's way in.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        private static readonly HashSet<int> MouseUp = new HashSet<int>();
        public static Vector3 mousePosition { get; private set; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
        public static bool GetMouseButtonUp(int button) => MouseUp.Contains(button);

        public static void Press(KeyCode key) { if (Held.Add(key)) Down.Add(key); }
        public static void Release(KeyCode key) { if (Held.Remove(key)) Up.Add(key); }
        public static void ReleaseAll() { foreach (KeyCode key in Held.ToArray()) Release(key); }
        public static void ClickMouse(int button) => MouseUp.Add(button);
        public static void SetMousePosition(Vector3 position) => mousePosition = position;

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            MouseUp.Clear();
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// The device type can be set here and defaults to Vulkan. In Unity this property is
        /// read-only and reports the graphics API actually in use.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    /// <summary>Preferences kept as JSON in the file at FilePath.</summary>
    public static class PlayerPrefs
    {
        public static string FilePath = Path.Combine(Path.GetTempPath(), "playerprefs.json");
        private static Dictionary<string, string> _values;
        private static string _loadedFrom;

        private static Dictionary<string, string> Values
        {
            get
            {
                if (_values == null || _loadedFrom != FilePath)
                {
                    _loadedFrom = FilePath;
                    _values = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                        : new Dictionary<string, string>();
                }
                return _values;
            }
        }

        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        /// <summary>Forgets unsaved values, as a restart of the game would.</summary>
        public static void Reload() => _values = null;
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator Routine;
        internal object Wait;
        internal int LastFrame;
        internal bool Started;
        internal Coroutine(IEnumerator routine) { Routine = routine; }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        internal float Until;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        internal float Until;
        public WaitForSecondsRealtime(float seconds) { Seconds = seconds; }
    }

    /// <summary>Reads a bundle file whose lines name the GameObjects it holds, as empty objects.</summary>
    public sealed class AssetBundle : Object
    {
        private readonly List<GameObject> _assets = new List<GameObject>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                bundle._assets.Add(new GameObject(line));
            }
            return bundle;
        }

        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (GameObject asset in _assets) Destroy(asset);
            _destroyed = true;
        }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        /// <summary>
        /// The format and mipChain arguments are ignored, and the texture stores only its size and
        /// holds no pixel data, unlike Unity's Texture2D.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot and pixelsPerUnit arguments are ignored here. In Unity they set the sprite's
        /// pivot and its size in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, name = texture.name };
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the image size from a PNG header; anything else is refused.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only the size is read, no pixels are decoded, and markNonReadable is ignored.
            // Unity's LoadImage also accepts JPG data and fills the texture with the decoded
            // pixels.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }
}
