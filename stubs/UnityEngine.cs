// Stand-in for the Unity engine (UnityEngine, UnityEngine.Events): GameObjects with a Transform
// hierarchy, components, and a player that sends Awake, Start, Update and FixedUpdate on the main
// thread and takes typed commands on standard input. Only what src/ and the start call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction _calls;
        public void AddListener(UnityAction call) { _calls += call; }
        public void Invoke() { _calls?.Invoke(); }
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0> _calls;
        public void AddListener(UnityAction<T0> call) { _calls += call; }
        public void Invoke(T0 arg0) { _calls?.Invoke(arg0); }
    }
}

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public class Object
    {
        public string name;
    }

    public class ScriptableObject : Object { }
    public class Sprite : Object { }
    public class Camera : Object { public static Camera main; }

    public class Texture : Object
    {
        public int width, height;
    }

    public enum TextureFormat { RGB24 = 3 }

    public class Texture2D : Texture
    {
        internal readonly byte[] pixels; // RGB24, top row first, as it is shown

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 3];
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", x, y);
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0}, {1}, {2}, {3})", r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Resolution
    {
        public int width, height;
    }

    public enum FullScreenMode { FullScreenWindow, Windowed }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception exception) { Console.WriteLine("Exception: " + exception); }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        public static Vector2 mousePosition { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// In this stub, Quit ends the process at once, without the OnApplicationQuit message Unity
        /// sends first.
        /// </summary>
        public static void Quit() { Environment.Exit(0); }
    }

    // The display is 1920x1080; the player starts in a 1280x720 window.
    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static bool fullScreen { get; private set; }
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size takes effect at once here, whereas Unity applies it when the current
            // frame ends.
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        // What `show` prints for this component, if anything.
        internal virtual string State => null;
        // A typed command (click, select, type, toggle, slide) that this control takes.
        internal virtual bool Command(string verb, string argument) => false;
    }

    public class MonoBehaviour : Component { }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public GameObject gameObject => this;

        public GameObject(string name)
        {
            this.name = name;
            // Every GameObject gets a RectTransform in this stub, whereas Unity gives a plain
            // Transform unless a RectTransform is added.
            transform = AddComponent<RectTransform>();
            Player.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // Awake is not called here; Player.Load sends it to all scripts once the scene is
            // built, whereas Unity calls Awake inside AddComponent on an active object.
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        /// <summary>
        /// Inactive objects are included, unlike Unity, whose GetComponentsInChildren skips them
        /// unless includeInactive is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => transform.Walk().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        /// <summary>
        /// Only the flag changes. No OnEnable or OnDisable is sent, and Send still gives hidden
        /// objects Awake, Start and Update, which Unity does not.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        /// <summary>
        /// worldPositionStays is ignored, and no position is recomputed.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            this.parent?._children.Remove(this);
            this.parent = parent;
            parent?._children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (var part in path.Split('/'))
                found = found?._children.FirstOrDefault(child => child.gameObject.name == part);
            return found;
        }

        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(_children.SelectMany(child => child.Walk()));
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition, offsetMin, offsetMax;
        public Vector2 position; // the pivot's place on the screen (a screen-space canvas)
        public Rect rect;

        internal override string State =>
            new[] { anchoredPosition, offsetMin, offsetMax }.All(v => v.Equals(Vector2.zero))
                ? null : $"position {anchoredPosition}, offsets {offsetMin} {offsetMax}";
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Only the rect's position is subtracted; cam, pivot, scale and rotation are ignored,
            // and the result is always true.
            localPoint = new Vector2(screenPoint.x - rect.position.x, screenPoint.y - rect.position.y);
            return true;
        }
    }

    /// <summary>
    /// The player: loads the scene, sends the scripts' messages (an exception is logged and the
    /// loop goes on) and runs the commands typed on standard input, one line at a time.
    /// </summary>
    public static class Player
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly Stopwatch _clock = Stopwatch.StartNew();
        private static double _lastFrame, _fixedTime;
        /// <summary>
        /// 0.02 s is also Unity's default fixed timestep.
        /// </summary>
        private const double FixedDeltaTime = 0.02;

        public static void Load(Action buildScene)
        {
            objects.Clear();
            buildScene();
            Send("Awake");
            Send("Start");
            _lastFrame = _fixedTime = _clock.Elapsed.TotalSeconds;
        }

        public static void Frame()
        {
            double now = _clock.Elapsed.TotalSeconds;
            // deltaTime is the raw time since the last frame, with no cap like the one Unity's
            // Time.maximumDeltaTime sets.
            Time.deltaTime = (float)(now - _lastFrame);
            Time.frameCount++;
            _lastFrame = now;
            _fixedTime = Math.Max(_fixedTime, now - 0.2); // a slow frame does not pile up fixed steps
            for (; _fixedTime + FixedDeltaTime <= now; _fixedTime += FixedDeltaTime)
                Send("FixedUpdate");
            Send("Update");
        }

        public static void Run(Action buildScene)
        {
            Load(buildScene);
            string typed = null;
            var done = new SemaphoreSlim(0);
            // The next line is read only once the last one has run, so a dialog can take a line.
            new Thread(() =>
            {
                while (true)
                {
                    Volatile.Write(ref typed, ReadLine() ?? "quit");
                    done.Wait();
                }
            }) { IsBackground = true }.Start();
            while (true)
            {
                Frame();
                var line = Interlocked.Exchange(ref typed, null);
                if (line != null)
                {
                    Execute(line);
                    done.Release();
                }
                Thread.Sleep(10);
            }
        }

        public static void Execute(string line)
        {
            Console.WriteLine("> " + line);
            var words = line.Trim().Split(new[] { ' ' }, 3);
            string verb = words[0], name = words.Length > 1 ? words[1] : "", argument = words.Length > 2 ? words[2] : "";
            try
            {
                switch (verb)
                {
                    case "": return;
                    case "quit": Application.Quit(); return;
                    case "show": Show(); return;
                    case "screenshot": Screenshot(name); return;
                    case "mouse":
                        Input.mousePosition = new Vector2(float.Parse(name, CultureInfo.InvariantCulture), float.Parse(argument, CultureInfo.InvariantCulture));
                        return;
                    case "wait":
                        var until = _clock.Elapsed.TotalSeconds + double.Parse(name, CultureInfo.InvariantCulture);
                        while (_clock.Elapsed.TotalSeconds < until)
                        {
                            Frame();
                            Thread.Sleep(10);
                        }
                        return;
                }
                var target = objects.FirstOrDefault(o => o.name == name);
                if (target == null || !target.components.Any(c => c.Command(verb, argument)))
                    Console.WriteLine("Unknown command or control: " + line);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        private static void Send(string message)
        {
            foreach (var component in objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList())
            {
                var method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                try
                {
                    method?.Invoke(component, null);
                }
                catch (TargetInvocationException ex)
                {
                    Debug.LogException(ex.InnerException);
                }
            }
        }

        private static void Show()
        {
            Console.WriteLine($"Screen: {Screen.width}x{Screen.height}, {(Screen.fullScreen ? "full screen" : "windowed")}");
            foreach (var root in objects.Where(o => o.transform.parent == null))
                Show(root.transform, "");
        }

        private static void Show(Transform transform, string indent)
        {
            var gameObject = transform.gameObject;
            var states = string.Join("; ", gameObject.components.Select(c => c.State).Where(s => s != null));
            Console.WriteLine(indent + gameObject.name + (gameObject.activeSelf ? "" : " [hidden]") + (states == "" ? "" : ": " + states));
            for (int i = 0; i < transform.childCount; i++)
                Show(transform.GetChild(i), indent + "  ");
        }

        // Writes the first shown texture (the heat map) as a PNG file.
        private static void Screenshot(string file)
        {
            var texture = objects.SelectMany(o => o.components).OfType<UI.RawImage>().Select(r => r.texture).OfType<Texture2D>().First();
            using (var mat = new OpenCvSharp.Mat(texture.height, texture.width, OpenCvSharp.MatType.CV_8UC3))
            {
                Marshal.Copy(texture.pixels, 0, mat.Data, texture.pixels.Length);
                OpenCvSharp.Cv2.CvtColor(mat, mat, OpenCvSharp.ColorConversionCodes.RGB2BGR);
                OpenCvSharp.Cv2.ImWrite(file, mat);
            }
            Console.WriteLine("Saved " + file);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        // One byte at a time, so nothing past the line is taken from standard input.
        private static string ReadLine()
        {
            var bytes = new List<byte>();
            var one = new byte[1];
            while (true)
            {
                long n = (long)read(0, one, (IntPtr)1);
                if (n < 0 && Marshal.GetLastWin32Error() == 4) // EINTR
                    continue;
                if (n <= 0)
                    return bytes.Count > 0 ? Encoding.UTF8.GetString(bytes.ToArray()) : null;
                if (one[0] == '\n')
                    return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
                bytes.Add(one[0]);
            }
        }
    }
}
