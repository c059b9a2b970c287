// Stand-in for UnityEngine's player loop and small services (host library not served here): Engine (the stand-in's
// frame step, output and object-created event), Time, Random (fixed seed), NetworkServer, Addressables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public static TextWriter Output { get; set; } = Console.Out;
        public static void Print(string line) => Output.WriteLine(line);
        // Raised for each scene GameObject made: new GameObject(...) and every object of an Instantiate copy.
        public static event Action<GameObject> Created;
        internal static void OnCreated(GameObject g) => Created?.Invoke(g);

        const int Awake = 0, Start = 1, FixedUpdate = 2, LateUpdate = 4, OnDestroy = 5;
        static readonly string[] Names = { "Awake", "Start", "FixedUpdate", "Update", "LateUpdate", "OnDestroy" };
        static readonly Dictionary<Type, MethodInfo[]> magic = new Dictionary<Type, MethodInfo[]>();
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        static readonly List<(Object o, double due)> doomed = new List<(Object, double)>();
        static double _now;

        // One frame of 1/60 s: Start for behaviours that have not started, then FixedUpdate, Update, LateUpdate, then due
        // destroys. Destroys requested between frames count as the previous frame's and go first.
        public static void Step()
        {
            Flush();
            _now += 1.0 / 60.0;
            Time.time = (float)_now;
            Time.deltaTime = Time.fixedDeltaTime = 1f / 60f;
            foreach (var b in live.ToArray())
                if (!b.started && Runs(b)) { b.started = true; Call(b, Start); }
            var all = live.ToArray();
            for (int phase = FixedUpdate; phase <= LateUpdate; phase++)
                foreach (var b in all)
                    if (b.started && Runs(b)) Call(b, phase);
            Flush();
        }

        static bool Runs(MonoBehaviour b) => !b.dead && b.enabled && !b.go.prefab && b.go.activeInHierarchy;

        static void Call(MonoBehaviour b, int which)
        {
            var t = b.GetType();
            if (!magic.TryGetValue(t, out var ms))
            {
                ms = new MethodInfo[Names.Length];
                for (int i = 0; i < Names.Length; i++)
                    for (var k = t; ms[i] == null && k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                        ms[i] = k.GetMethod(Names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                            null, Type.EmptyTypes, null);
                magic[t] = ms;
            }
            try { ms[which]?.Invoke(b, null); }
            catch (TargetInvocationException e) { Print("[Error  : Unity Log] " + e.InnerException); }
        }

        internal static void Wake(MonoBehaviour b)
        {
            b.awoken = true;
            live.Add(b);
            Call(b, Awake);
        }

        // g is active in the hierarchy: Awake every behaviour under it that never woke, parents first.
        internal static void Activate(GameObject g)
        {
            foreach (var c in g.comps.ToArray()) if (c is MonoBehaviour b && !b.dead && !b.awoken) Wake(b);
            foreach (var ch in g.tr.kids.ToArray()) if (ch.go.active) Activate(ch.go);
        }

        internal static void Doom(Object o, float delay) => doomed.Add((o, _now + delay));

        static void Flush()
        {
            for (int i = 0; i < doomed.Count; i++)
                if (doomed[i].due <= _now + 1e-9) { var o = doomed[i].o; doomed.RemoveAt(i--); Kill(o); }
            live.RemoveAll(b => b.dead || b.go.prefab);
        }

        // Immediate destruction: a GameObject takes its children and components with it. Behaviours that woke get
        // OnDestroy.
        internal static void Kill(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                var tree = new List<GameObject>();
                g.Tree(tree);
                foreach (var x in tree)
                {
                    foreach (var c in x.comps) { if (c is MonoBehaviour b && b.awoken && !b.dead) Call(b, OnDestroy); c.dead = true; }
                    x.dead = true;
                }
                g.tr.p?.kids.Remove(g.tr);
            }
            else if (o is Component c)
            {
                if (c is Transform) return;
                if (c is MonoBehaviour b && b.awoken && !c.dead) Call(b, OnDestroy);
                c.go.comps.Remove(c);
                c.dead = true;
            }
            else o.dead = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; internal set; } = 1f / 60f;
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random(1);
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}

namespace UnityEngine.Networking
{
    // Single-player host: this process is the server.
    public static class NetworkServer
    {
        public static bool active => true;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    // Only the game's own shaders (RoR2.GameShaders) are served; anything else loads as null.
    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
            => new AsyncOperationHandle<T>(key is string s && RoR2.GameShaders.Find(s) is T t ? t : default);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        internal AsyncOperationHandle(T result) { this.result = result; }
        public T WaitForCompletion() => result;
    }
}
