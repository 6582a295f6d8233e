// Stand-in for Unity's player loop, which runs a scene: the [RuntimeInitializeOnLoadMethod] methods, then each frame
// Awake/Start, Update, coroutines, OnAudioFilterRead, OnGUI (Repaint), end of frame, destruction and quitting
// (OnApplicationFocus, OnApplicationQuit, OnDestroy), and loading the scene again (SceneManager.LoadScene). Unity has
// no such class: the player program drives this one, frame by frame, setting the keyboard and mouse and reading the
// texts drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.InputSystem;

namespace UnityEngine.StandIn
{
    // What an AsyncOperation subclass implements to tell when it is done; until then the coroutines that yielded it wait,
    // and its completed event is raised on the first frame that finds it done.
    internal interface IPendingOperation
    {
        bool isDone { get; }
    }

    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<AsyncOperation> operations = new List<AsyncOperation>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static bool focused = true, quitAsked, reloadAsked;
        static bool? focusNext;

        static readonly HashSet<Key> keysHeld = new HashSet<Key>(), keysTapped = new HashSet<Key>();
        static readonly HashSet<int> buttonsHeld = new HashSet<int>(), buttonsTapped = new HashSet<int>();
        static readonly StringBuilder typed = new StringBuilder();
        static Vector2 mouseAt = new Vector2(Screen.width / 2f, Screen.height / 2f), mouseWas, look, wheel;
        static IReadOnlyList<(Rect Rect, string Text)> texts = new (Rect, string)[0];

        /// <summary>The texts GUI.Label drew on the last frame, each with its rectangle in GUI pixels (from the top left).</summary>
        public static IReadOnlyList<(Rect Rect, string Text)> Texts => texts;

        /// <summary>True once the game has quit (Application.Quit, not refused by Application.wantsToQuit).</summary>
        public static bool HasQuit { get; private set; }

        /// <summary>Makes the scene's objects, as the scene file would: called by Boot, and again when the game loads
        /// the scene anew (after the objects not kept by DontDestroyOnLoad are destroyed). Set by the player.</summary>
        public static Action Scene { get; set; }

        /// <summary>Runs the game assembly's [RuntimeInitializeOnLoadMethod] methods: SubsystemRegistration, then
        /// BeforeSceneLoad; then makes the scene (Scene). The caller then runs frames.</summary>
        public static void Boot(Assembly game)
        {
            var methods = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null).ToList();
            foreach (var when in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.BeforeSceneLoad })
                foreach (var x in methods.Where(x => x.a.loadType == when))
                    Invoke(x.m, null);
            Flush();
            Scene?.Invoke();
        }

        // Input for the next frame. Mouse positions are screen pixels from the bottom left, as Mouse.position gives them;
        // buttons: 0 left, 1 right, 2 middle.

        /// <summary>The key goes down on the next frame and up on the one after.</summary>
        public static void Press(Key key) { keysHeld.Add(key); keysTapped.Add(key); }

        /// <summary>The key goes down on the next frame and stays down until Release.</summary>
        public static void Hold(Key key) { keysHeld.Add(key); keysTapped.Remove(key); }

        public static void Release(Key key) => keysHeld.Remove(key);

        public static void Type(string text) => typed.Append(text);

        /// <summary>The mouse is there on the next frame (its delta is the way it moved).</summary>
        public static void MoveMouse(Vector2 position) => mouseAt = position;

        /// <summary>Mouse movement with the pointer staying where it is, as with the cursor locked.</summary>
        public static void Look(Vector2 delta) => look += delta;

        /// <summary>The mouse moves to position and the button goes down on the next frame, up on the one after.</summary>
        public static void Click(Vector2 position, int button = 0)
        {
            mouseAt = position;
            buttonsHeld.Add(button);
            buttonsTapped.Add(button);
        }

        public static void HoldButton(int button) { buttonsHeld.Add(button); buttonsTapped.Remove(button); }

        public static void ReleaseButton(int button) => buttonsHeld.Remove(button);

        public static void Scroll(float y) => wheel += new Vector2(0f, y);

        /// <summary>The window gains or loses focus on the next frame (OnApplicationFocus, Application.isFocused).</summary>
        public static void SetFocus(bool focus) => focusNext = focus;

        /// <summary>One frame, 1/60 s after the last.</summary>
        public static void RunFrame()
        {
            if (HasQuit) return;
            Time.frameCount++;
            Time.time = (Time.frameCount - 1) * Time.Step;
            Flush();
            TakeInput();
            if (focusNext is bool focus)
            {
                focusNext = null;
                focused = focus;
                foreach (var mb in Live()) Send(mb, "OnApplicationFocus", focus);
            }

            foreach (var mb in behaviours.ToList())
                if (!mb.awoken && !mb.destroyed && mb.gameObject.activeInHierarchy) Awake(mb);
            foreach (var mb in behaviours.ToList())
                if (mb.awoken && !mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    if (Send(mb, "Start") is IEnumerator routine) StartCoroutine(mb, routine);
                }
            foreach (var mb in Live()) Send(mb, "Update");

            foreach (var op in operations.ToList())
                if (IsDone(op))
                {
                    operations.Remove(op);
                    try { op.RaiseCompleted(); } catch (Exception e) { Debug.LogException(e); }
                }
            RunCoroutines(false);

            // The sound filters get one frame's worth of stereo samples.
            int samples = Mathf.Max(1, AudioSettings.outputSampleRate / 60);
            foreach (var mb in Live()) Send(mb, "OnAudioFilterRead", new float[samples * 2], 2);

            GUI.texts.Clear();
            Event.current = new Event { type = EventType.Repaint };
            foreach (var mb in Live())
            {
                GUI.Reset();
                Send(mb, "OnGUI");
            }
            Event.current = null;
            texts = GUI.texts.ToArray();

            RunCoroutines(true);
            Flush();
            if (reloadAsked)
            {
                reloadAsked = false;
                foreach (var go in Objects.Where(g => g.transform.parent == null && !g.kept).ToList()) Destroy(go);
                Flush();
                Scene?.Invoke();
            }
            if (quitAsked)
            {
                quitAsked = false;
                if (Application.AskToQuit()) Shutdown();
            }
        }

        static void Shutdown()
        {
            foreach (var mb in Live()) Send(mb, "OnApplicationQuit");
            try { Application.RaiseQuitting(); } catch (Exception e) { Debug.LogException(e); }
            foreach (var go in Objects.ToList()) Destroy(go);
            Flush();
            PlayerPrefs.Save();
            HasQuit = true;
        }

        static List<MonoBehaviour> Live() => behaviours.Where(mb => mb.started && mb.isActiveAndEnabled).ToList();

        static void TakeInput()
        {
            Keyboard.current.Set(keysHeld.ToList(), typed.ToString());
            typed.Clear();
            keysHeld.ExceptWith(keysTapped);
            keysTapped.Clear();
            Mouse.current.Set(mouseAt, mouseAt - mouseWas + look, buttonsHeld.ToList(), wheel);
            mouseWas = mouseAt;
            look = wheel = Vector2.zero;
            buttonsHeld.ExceptWith(buttonsTapped);
            buttonsTapped.Clear();
        }

        // A new MonoBehaviour is awoken at once when its object is active (else on the first frame that finds it so).
        internal static void Added(MonoBehaviour mb)
        {
            behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy) Awake(mb);
        }

        static void Awake(MonoBehaviour mb)
        {
            mb.awoken = true;
            Send(mb, "Awake");
        }

        // Calls the message (public or not) if the behaviour's class has it; an exception is logged, as Unity does.
        static object Send(MonoBehaviour mb, string name, params object[] args)
        {
            var key = (mb.GetType(), name);
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                Type[] types = args.Select(a => a.GetType()).ToArray();
                for (Type t = mb.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, types, null);
                messages[key] = m;
            }
            return m == null ? null : Invoke(m, mb, args);
        }

        static object Invoke(MethodInfo m, object target, params object[] args)
        {
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return null;
        }

        internal static void Destroy(Object o)
        {
            if (!ReferenceEquals(o, null) && !o.destroyed) doomed.Add(o);
        }

        static void Flush()
        {
            while (doomed.Count > 0)
            {
                var now = doomed.ToList();
                doomed.Clear();
                foreach (var o in now) Kill(o);
            }
        }

        // OnDestroy runs while the object still stands; then it equals null.
        static void Kill(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (var child in g.transform.children.ToList()) Kill(child.gameObject);
                foreach (var c in g.components.ToList()) Kill(c);
                g.transform.parent?.children.Remove(g.transform);
                Objects.Remove(g);
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    behaviours.Remove(mb);
                    if (mb.awoken) Send(mb, "OnDestroy");
                }
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }

        internal static void Track(AsyncOperation op) => operations.Add(op);

        static bool IsDone(AsyncOperation op) => !(op is IPendingOperation p) || p.isDone;

        // Runs the coroutine up to its next yield: a nested IEnumerator runs inside it, at once.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        static void Advance(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (!more) { c.stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { c.stack.Push(inner); continue; }
                c.waitFor = top.Current;
                c.yieldedOn = Time.frameCount;
                return;
            }
            c.stack.Clear();
            c.done = true;
        }

        // After Update: those that yielded null (or anything else) on an earlier frame, or a finished operation or
        // coroutine. At the end of the frame: those that yielded WaitForEndOfFrame. A coroutine ends with its object.
        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToList())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                bool ready;
                switch (c.waitFor)
                {
                    case WaitForEndOfFrame _: ready = endOfFrame; break;
                    case Coroutine other: ready = !endOfFrame && other.done; break;
                    case AsyncOperation op: ready = !endOfFrame && IsDone(op); break;
                    default: ready = !endOfFrame && Time.frameCount > c.yieldedOn; break;
                }
                if (ready) Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
        }
    }
}
