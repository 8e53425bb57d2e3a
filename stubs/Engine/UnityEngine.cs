// A stand-in for the engine (UnityEngine), not the engine: only the members that src/ calls, and the player
// loop that a host calls once a frame (Player). Nothing is rendered: each GUI control adds a line to the
// frame's screen, and a texture keeps the bytes it was loaded from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // A copy of a GameObject and its components, put into the scene as NAME(Clone).
        public static Object Instantiate(Object original)
        {
            GameObject source = (GameObject)original;
            GameObject copy = new GameObject(source.name + "(Clone)");
            copy.components.Clear();

            foreach (Component component in source.components)
                copy.components.Add(component.CopyTo(copy));

            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            Player.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);

            return component;
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;

            foreach (Component component in components.ToArray())
                received |= Player.Call(component, methodName, value);

            if (!received && options == SendMessageOptions.RequireReceiver)
                Console.Error.WriteLine("SendMessage " + methodName + " has no receiver on " + name);
        }
    }

    public enum SendMessageOptions
    {
        RequireReceiver,
        DontRequireReceiver,
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool started;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public Transform transform => gameObject.transform;

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public void SendMessage(string methodName, object value) => gameObject.SendMessage(methodName, value, SendMessageOptions.RequireReceiver);

        internal Component CopyTo(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            copy.started = false;

            return copy;
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => new Coroutine(routine);

        public Coroutine StartCoroutine_Auto(IEnumerator routine) => new Coroutine(routine);
    }

    // A routine runs at once up to its first yield, then in the player loop: null waits a frame, a
    // WaitForSeconds waits on Time, a WWW until it is done, a Coroutine until that routine ends, and then
    // goes on in the same frame. A routine that throws is logged and ends.
    public class Coroutine
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        readonly IEnumerator routine;
        object waitingFor;
        int frame;
        bool done;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
            running.Add(this);
            Step();
        }

        void Step()
        {
            frame = Time.frameCount;

            try
            {
                do
                {
                    done = !routine.MoveNext();
                    waitingFor = done ? null : routine.Current;
                } while (waitingFor is Coroutine other && other.done);
            }
            catch (Exception e)
            {
                Player.Log(e);
                done = true;
            }

            if (done)
            {
                running.Remove(this);

                foreach (Coroutine waiting in running.ToArray())
                    if (waiting.waitingFor == this)
                        waiting.Step();
            }
        }

        internal static void StepAll()
        {
            foreach (Coroutine c in running.ToArray())
                if (!c.done && c.frame < Time.frameCount && c.Ready())
                    c.Step();
        }

        bool Ready()
        {
            if (waitingFor is WaitForSeconds wait)
                return Time.time >= wait.until;

            if (waitingFor is WWW www)
                return www.isDone;

            return !(waitingFor is Coroutine);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float until;

        public WaitForSeconds(float seconds)
        {
            until = Time.time + seconds;
        }
    }

    // The host's side: the scene's objects, the player loop, the last frame's screen, and the clicks on a
    // label and the text that a person queues for the GUI.
    public static class Player
    {
        public static readonly List<GameObject> objects = new List<GameObject>();
        public static readonly List<string> clicks = new List<string>();
        public static List<string> screen = new List<string>();
        public static string typed;

        public static int routines => Coroutine.running.Count;

        public static void Frame()
        {
            List<Behaviour> behaviours = objects.SelectMany(o => o.components).OfType<Behaviour>().ToList();

            foreach (Behaviour behaviour in behaviours)
                if (behaviour.enabled && !behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }

            foreach (Behaviour behaviour in behaviours)
                if (behaviour.enabled)
                    Call(behaviour, "Update");

            Coroutine.StepAll();
            screen = new List<string>();

            // OnGUI runs once a frame here; Unity calls it once for each GUI event, so usually
            // more than once a frame.
            foreach (Behaviour behaviour in behaviours)
                if (behaviour.enabled)
                    Call(behaviour, "OnGUI");

            // Time moves by a fixed 1/60 second a frame however long the frame took, unlike Unity,
            // where Time.time follows the real clock.
            Time.time += Time.deltaTime;
            Time.frameCount++;
        }

        // Calls a script's method by name, as the engine does; what it throws is logged.
        internal static bool Call(object target, string method, params object[] args)
        {
            MethodInfo found = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);

            if (found == null)
                return false;

            try
            {
                found.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Log(e.InnerException);
            }

            return true;
        }

        internal static void Log(Exception e) => Console.Error.WriteLine(e);
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime = 1f / 60;
        public static int frameCount;
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 800 by 600 screen; in Unity these give the size of the actual player window.
        /// </summary>
        public static int width = 800;
        public static int height = 600;
    }

    public static class Application
    {
        public static bool runInBackground;
        public static bool isEditor;
        public static string srcValue = string.Empty;
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => (float)Math.Sqrt(f);

        public static int FloorToInt(float f) => (int)Math.Floor(f);

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        // The critically damped spring (Game Programming Gems 4, 1.10) over Time.deltaTime.
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime)
        {
            // Unity's version also keeps the result from passing the target; this one returns the
            // spring's step as it is.
            float omega = 2f / smoothTime;
            float x = omega * Time.deltaTime;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target;
            float temp = (currentVelocity + omega * change) * Time.deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * exp;

            return target + (change + temp) * exp;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMin => x;

        public float xMax => x + width;

        public float yMax => y + height;

        public override string ToString() => "(" + x + ", " + y + ", " + width + ", " + height + ")";
    }

    public struct Color
    {
        public static readonly Color clear = new Color();
    }

    public class Texture : Object
    {
        public override string ToString() => "texture " + name;
    }

    public class Texture2D : Texture
    {
        public byte[] bytes = new byte[0];

        /// <summary>
        /// Width and height are ignored and no pixels are kept, whereas Unity allocates a texture
        /// of that size.
        /// </summary>
        public Texture2D(int width, int height)
        {
        }

        /// <summary>
        /// SetPixel and Apply do nothing here, where in Unity they set a pixel and upload the
        /// changes.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public class GUIStyle
    {
    }

    public class GUISkin
    {
        public GUIStyle button = new GUIStyle();

        /// <summary>
        /// Always null, while Unity returns the skin's custom style of that name when there is one.
        /// </summary>
        public GUIStyle FindStyle(string styleName) => null;
    }

    // A queued click on a label makes the first Button with it return true and a Toggle with it return
    // the opposite value; queued text is returned by the next TextField.
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();

        static void Draw(string kind, Rect position, object content, object value = null)
            => Player.screen.Add(kind + " " + position + " " + content + (value == null ? string.Empty : " " + value));

        public static void Label(Rect position, string text) => Draw("Label", position, text);

        public static void Label(Rect position, Texture image) => Draw("Label", position, image);

        public static bool Button(Rect position, string text)
        {
            Draw("Button", position, text);

            return Player.clicks.Remove(text);
        }

        /// <summary>
        /// A texture button never reports a click here, since clicks are queued by label text; in
        /// Unity it returns true when clicked.
        /// </summary>
        public static bool Button(Rect position, Texture image)
        {
            Draw("Button", position, image);

            return false;
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            if (Player.clicks.Remove(text))
                value = !value;

            Draw("Toggle", position, text, value);

            return value;
        }

        public static string TextField(Rect position, string text)
        {
            if (Player.typed != null)
            {
                text = Player.typed;
                Player.typed = null;
            }

            Draw("TextField", position, text);

            return text;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Draw("Window", clientRect, text);
            func(id);

            return clientRect;
        }

        /// <summary>
        /// The scroll position comes back unchanged, whereas Unity returns it moved by the user's
        /// scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Draw("ScrollView", position, viewRect);

            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
    }

    // Real HTTP, started at once: a GET, or a POST of the form. A relative URL is resolved against
    // Application.srcValue, as a web player does. WWW_REDIRECT="FROM=TO" replaces a URL prefix; only this
    // machine is reached. A request that fails ends done, with error set and text empty.
    public class WWW
    {
        static readonly HttpClient client = new HttpClient();
        readonly string url;
        byte[] bytes = new byte[0];
        public string text = string.Empty;
        public string error;
        public volatile bool isDone;

        public WWW(string url) : this(url, null)
        {
        }

        public WWW(string url, WWWForm form)
        {
            this.url = url;
            string page = Application.srcValue;

            Task.Run(async () =>
            {
                try
                {
                    string target = new Uri(new Uri(page), url).ToString();
                    string[] redirect = (Environment.GetEnvironmentVariable("WWW_REDIRECT") ?? string.Empty).Split('=', 2);

                    if (redirect.Length == 2 && target.StartsWith(redirect[0]))
                        target = redirect[1] + target.Substring(redirect[0].Length);

                    // Unity's WWW fetches from any host; here a target not on this machine, after
                    // the redirect, fails with error set.
                    if (!new Uri(target).IsLoopback)
                        throw new InvalidOperationException(target + " is not on this machine");

                    HttpResponseMessage answer = form == null ? await client.GetAsync(target) : await client.PostAsync(target, new FormUrlEncodedContent(form.fields));
                    answer.EnsureSuccessStatusCode();
                    bytes = await answer.Content.ReadAsByteArrayAsync();
                    text = Encoding.UTF8.GetString(bytes);
                }
                catch (Exception e)
                {
                    error = e.Message;
                }

                isDone = true;
            });
        }

        /// <summary>
        /// Unity decodes the downloaded image into a texture of its size; here each read makes a
        /// new 1 by 1 texture named after the URL that only holds the raw bytes.
        /// </summary>
        public Texture2D texture => new Texture2D(1, 1) { name = url, bytes = bytes };
    }
}
