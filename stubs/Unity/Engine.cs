// Stand-in for the Unity engine's player loop: MonoBehaviour messages (Awake, Start, Update,
// LateUpdate), coroutines and Time. The host drives it frame by frame through Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>The host's side of the engine: runs frames and clears the scene.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();

        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;
            var live = Behaviours().ToList();
            foreach (var mb in live) mb.RunUpdate();
            // Coroutines step right after the Updates of the same frame, so one started in Update
            // that yields null or WaitForEndOfFrame resumes before that frame's LateUpdate, unlike
            // Unity, which resumes null on the next frame and end-of-frame waits after LateUpdate.
            foreach (var mb in Behaviours().ToList()) mb.StepCoroutines();
            foreach (var mb in live) if (mb && mb.gameObject.activeInHierarchy) mb.Send("LateUpdate");
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0; t < seconds - dt / 2; t += dt) Frame(dt);
        }

        /// <summary>Destroys every object in the scene and sets the clock back to zero.</summary>
        public static void Reset()
        {
            foreach (var go in scene.ToList()) Object.Destroy(go);
            Time.time = Time.deltaTime = Time.realtimeSinceStartup = 0;
            Time.frameCount = 0;
        }

        static IEnumerable<MonoBehaviour> Behaviours() =>
            scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(m => m.enabled);
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        bool awoken, started;
        List<Stack<IEnumerator>> routines = new List<Stack<IEnumerator>>();

        internal override Component Clone()
        {
            var copy = (MonoBehaviour)base.Clone();
            copy.awoken = copy.started = false;
            copy.routines = new List<Stack<IEnumerator>>();
            return copy;
        }

        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity] {GetType().Name}.{message}: {e.InnerException}"); }
        }

        internal void RunAwake()
        {
            if (awoken) return;
            awoken = true;
            Send("Awake");
        }

        internal void RunUpdate()
        {
            if (!this || !gameObject.activeInHierarchy) return;
            if (!started) { started = true; Send("Start"); }
            Send("Update");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            routines.Add(stack);
            Advance(stack);
            return new Coroutine();
        }

        internal void StepCoroutines()
        {
            // Coroutines of a disabled behaviour or an inactive object only pause here, unlike
            // Unity, which keeps them running on a disabled behaviour and stops them when the
            // object is deactivated.
            if (!gameObject.activeInHierarchy) return;
            foreach (var stack in routines.ToList()) Advance(stack);
        }

        void Advance(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (top.Current is CustomYieldInstruction waiting && waiting.keepWaiting) return;
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is CustomYieldInstruction) continue;
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                return;
            }
            routines.Remove(stack);
        }
    }

    public sealed class Coroutine { }

    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
}
