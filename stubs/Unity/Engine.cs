// Stand-in for the Unity engine (frame loop, lifecycle messages, input, time, logging, GUILayout), driven by the
// stand-in-only class UnityEngine.Engine, which steps frames and plays a player's input; not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<string> guiClicks = new List<string>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<GameObject> hovered = new List<GameObject>();

        internal static IEnumerable<GameObject> AllObjects() => roots.ToList().SelectMany(r => r.gameObject.Walk(true));
        static List<Behaviour> Live() => roots.ToList().SelectMany(r => r.gameObject.Walk(false)).SelectMany(g => g.components).OfType<Behaviour>().ToList();

        // Sends a message (private methods too, the most derived one wins); exceptions are logged, as the engine does.
        static void Call(Behaviour b, string message)
        {
            if (!messages.TryGetValue((b.GetType(), message), out var m))
            {
                for (var t = b.GetType(); m == null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(b.GetType(), message)] = m;
            }
            // The return value is dropped, so a Start or other message written as an IEnumerator
            // method never runs its body. Unity starts such a message as a coroutine.
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // Brings behaviours in line with their active state: Awake once active, then OnEnable/OnDisable (parents first).
        internal static void Sync(GameObject go)
        {
            foreach (var b in go.Walk(true).ToList().SelectMany(g => g.components.OfType<Behaviour>().ToList())) Sync(b);
        }
        internal static void Sync(Behaviour b)
        {
            var g = b.gameObject;
            if (b.destroyed || g.destroyed) return;
            if (!b.awoken && g.activeInHierarchy)
            {
                b.awoken = true;
                Call(b, "Awake");
                if (b.destroyed) return;
            }
            bool want = b.awoken && b.isActiveAndEnabled;
            if (want == b.on) return;
            b.on = want;
            if (!g.activeInHierarchy) StopCoroutines(b);
            Call(b, want ? "OnEnable" : "OnDisable");
        }
        internal static void StopCoroutines(Behaviour b) { foreach (var c in coroutines) if (c.owner == (object)b) c.done = true; }

        internal static void DestroyLater(Object o) { if (!pendingDestroy.Contains(o)) pendingDestroy.Add(o); }
        internal static void DestroyNow(Object o)
        {
            if (o is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            var objects = o is GameObject g ? g.Walk(true).ToList() : new List<GameObject>();
            var bs = o is Behaviour ob ? new List<Behaviour> { ob } : objects.SelectMany(x => x.components).OfType<Behaviour>().ToList();
            foreach (var b in bs) if (b.on) { b.on = false; Call(b, "OnDisable"); }
            foreach (var b in bs) { if (b.awoken && !b.destroyed) Call(b, "OnDestroy"); StopCoroutines(b); }
            foreach (var x in objects) { x.destroyed = true; x.components.ForEach(c => c.destroyed = true); }
            o.destroyed = true;
            if (o is GameObject root) (root.tr.par is null ? roots : root.tr.par.children).Remove(root.tr);
            else if (o is Component c) c.gameObject.components.Remove(c);
        }

        // Runs a coroutine to its next yield; a yielded IEnumerator runs nested, anything else waits a frame.
        internal static void Advance(Coroutine c)
        {
            c.frame = Time.frameCount; c.waitFor = null;
            while (!c.done)
            {
                if (c.stack.Count == 0) { c.done = true; return; }
                var top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!moved) c.stack.Pop();
                else if (top.Current is IEnumerator inner) c.stack.Push(inner);
                else { c.waitFor = top.Current as Coroutine; return; }
            }
        }

        public static void Step(int frames = 1)
        {
            for (int f = 0; f < frames; f++)
            {
                Time.frameCount++;
                Time.time += FrameSeconds; Time.unscaledTime += FrameSeconds;
                foreach (var b in Live()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Call(b, "Start"); }
                foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) Call(b, "Update");
                foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) Call(b, "LateUpdate");
                // Coroutines resume after LateUpdate here. Unity resumes a yield return null after
                // Update and before LateUpdate.
                foreach (var c in coroutines.ToList())
                {
                    if (!c.owner || !c.owner.gameObject.activeInHierarchy) c.done = true;
                    else if (!c.done && c.frame != Time.frameCount && (c.waitFor == null || c.waitFor.done)) Advance(c);
                }
                coroutines.RemoveAll(c => c.done);
                var dead = pendingDestroy.ToList();
                pendingDestroy.Clear();
                foreach (var o in dead) if (o) DestroyNow(o);
                down.Clear(); up.Clear();
            }
        }
        public static void Wait(float seconds) { float end = Time.time + seconds - FrameSeconds / 2; do Step(); while (Time.time < end); }

        public static void Press(KeyCode key) { if (held.Add(key)) down.Add(key); }
        public static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }
        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k);

        // As the event system's pointer handling: a press clears the selection unless it lands under the selected object
        // (a Selectable selects itself on pointer down); events go to the first object up the parents that handles them.
        public static void PointerDown(GameObject target, PointerEventData.InputButton b = PointerEventData.InputButton.Left) => Down(target, b);
        static GameObject Down(GameObject target, PointerEventData.InputButton b)
        {
            var ev = Event(target, b);
            var es = EventSystem.current;
            if (es && b == PointerEventData.InputButton.Left && ExecuteEvents.GetEventHandler<ISelectHandler>(target) != es.currentSelectedGameObject)
                es.SetSelectedGameObject(null, ev);
            return ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(target, ev, (h, e) => h.OnPointerDown((PointerEventData)e));
        }
        public static void PointerUp(GameObject target, PointerEventData.InputButton b = PointerEventData.InputButton.Left) =>
            ExecuteEvents.ExecuteHierarchy<IPointerUpHandler>(target, Event(target, b), (h, e) => h.OnPointerUp((PointerEventData)e));
        // The click goes to the click handler only if the press went to it too (or to nothing).
        public static void Click(GameObject target)
        {
            var press = Down(target, PointerEventData.InputButton.Left);
            PointerUp(target);
            var handler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            if (press == null || press == handler)
                ExecuteEvents.Execute<IPointerClickHandler>(handler, Event(target, PointerEventData.InputButton.Left), (h, e) => h.OnPointerClick((PointerEventData)e));
        }
        // Exit for the objects the pointer leaves, then enter for those it reaches, each up the parent chain.
        public static void Hover(GameObject target)
        {
            var chain = new List<GameObject>();
            for (var t = target ? target.transform : null; t is not null; t = t.parent) chain.Add(t.gameObject);
            var ev = Event(target, PointerEventData.InputButton.Left);
            foreach (var g in hovered.Except(chain).ToList()) ExecuteEvents.Execute<IPointerExitHandler>(g, ev, (h, e) => h.OnPointerExit((PointerEventData)e));
            foreach (var g in chain.Except(hovered).ToList()) ExecuteEvents.Execute<IPointerEnterHandler>(g, ev, (h, e) => h.OnPointerEnter((PointerEventData)e));
            hovered.Clear(); hovered.AddRange(chain);
        }
        static PointerEventData Event(GameObject target, PointerEventData.InputButton b) => new PointerEventData(EventSystem.current) { button = b, pointerEnter = target };

        public static void ClickGui(string label) => guiClicks.Add(label);
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Always one sixtieth of a second, and time and unscaledTime always advance together
        /// because there is no timeScale. In Unity deltaTime follows the real frame time and
        /// timeScale.
        /// </summary>
        public static float deltaTime => Engine.FrameSeconds;
        public static float unscaledDeltaTime => Engine.FrameSeconds;
    }

    public static class Input
    {
        public static bool GetKey(KeyCode k) => Engine.GetKey(k);
        public static bool GetKeyDown(KeyCode k) => Engine.GetKeyDown(k);
        public static bool GetKeyUp(KeyCode k) => Engine.GetKeyUp(k);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Log(object message, LogType type, string stackTrace = "") => logMessageReceived?.Invoke(message?.ToString() ?? "Null", stackTrace, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message, LogType.Log);
        public static void LogWarning(object message) => Application.Log(message, LogType.Warning);
        public static void LogError(object message) => Application.Log(message, LogType.Error);
        public static void LogException(Exception e) => Application.Log($"{e.GetType().Name}: {e.Message}", LogType.Exception, e.StackTrace ?? "");
    }

    // Immediate mode without drawing: a click queued by Engine.ClickGui is reported by the next control with that label.
    public sealed class GUILayoutOption { }
    public static class GUILayout
    {
        /// <summary>
        /// Works anywhere and draws nothing, and it ignores the options. Unity throws when
        /// GUILayout is called outside OnGUI.
        /// </summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Engine.guiClicks.Remove(text) ? !value : value;
    }
}
