// Stand-in for the Unity engine: the frame loop, the messages it sends, coroutines, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Networking;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object target, double at)> doomed = new List<(Object, double)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static Material defaultMaterial;
        internal static long frame;
        internal static bool quitting;
        internal static int exitCode;

        internal static Material DefaultMaterial => defaultMaterial ??= new Material(Shader.Find("Standard"));

        // Runs the game's [RuntimeInitializeOnLoadMethod] methods, then frames until Application.Quit.
        public static int Run(Assembly game)
        {
            quitting = false;
            exitCode = 0;
            var starts = game.GetTypes().SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            foreach (var method in starts.Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)))
            {
                try { method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); }
                catch (Exception e) { Debug.LogError(e); }
            }
            while (!quitting) { Frame(); }
            foreach (var behaviour in Each(true)) { Send(behaviour, "OnApplicationFocus", false); }
            foreach (var behaviour in behaviours.ToArray()) { if (behaviour.awoken && !behaviour.destroyed) { Send(behaviour, "OnApplicationQuit"); } }
            foreach (var root in objects.ToArray()) { if (root.transform.parent is null) { DestroyNow(root); } }
            return exitCode;
        }

        // One frame: time, Start, Update, coroutines, LateUpdate, OnGUI, finished web requests, destruction.
        public static void Frame()
        {
            Time.Tick(frame > 0);
            frame++;
            foreach (var behaviour in Each(true)) { if (!behaviour.started) { behaviour.started = true; Send(behaviour, "Start"); } }
            foreach (var behaviour in Each(true)) { if (behaviour.started) { Send(behaviour, "Update"); } }
            foreach (var behaviour in Each(false))
            {
                foreach (var coroutine in behaviour.routines.ToArray())
                {
                    if (!coroutine.stopped && coroutine.Ready && Live(behaviour)) { Step(coroutine); }
                }
            }
            foreach (var behaviour in Each(true)) { if (behaviour.started) { Send(behaviour, "LateUpdate"); } }
            // OnGUI is sent once a frame here, while Unity sends it at least twice a frame, once
            // for layout and once for repaint.
            foreach (var behaviour in Each(true)) { if (behaviour.started) { Send(behaviour, "OnGUI"); } }
            UnityWebRequest.CompleteFinished();
            for (int i = 0; i < doomed.Count;)
            {
                if (doomed[i].at > Time.Now) { i++; continue; }
                var target = doomed[i].target;
                doomed.RemoveAt(i);
                DestroyNow(target);
            }
        }

        private static bool Live(MonoBehaviour b) => b.awoken && !b.destroyed && b.gameObject.activeInHierarchy;

        private static IEnumerable<MonoBehaviour> Each(bool enabledOnly) => behaviours.ToArray().Where(b => Live(b) && (!enabledOnly || b.enabled));

        // Sends a message found by name on the script's type and its bases; an exception is logged and the frame goes on.
        internal static void Send(MonoBehaviour target, string message, params object[] args)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = target.GetType(); method is null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    method = type.GetMethods(Declared).FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                }
                messages[key] = method;
            }
            if (method is null) { return; }
            try
            {
                if (method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null) is IEnumerator routine) { target.StartCoroutine(routine); }
            }
            catch (Exception e) { Debug.LogError(e); }
        }

        internal static void Awaken(MonoBehaviour behaviour)
        {
            behaviour.awoken = true;
            Send(behaviour, "Awake");
        }

        // Awake for every script not yet awake in a hierarchy that is now active.
        internal static void Wake(GameObject node)
        {
            if (!node.activeInHierarchy) { return; }
            foreach (var component in node.components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour.awoken && !behaviour.destroyed && node.activeInHierarchy) { Awaken(behaviour); }
            }
            foreach (var child in node.transform.children.ToArray()) { Wake(child.gameObject); }
        }

        internal static void Step(Coroutine coroutine)
        {
            while (!coroutine.stopped)
            {
                var top = coroutine.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    coroutine.stack.Clear();
                    more = false;
                }
                if (coroutine.stopped) { return; }
                if (!more)
                {
                    coroutine.stack.TryPop(out _);
                    if (coroutine.stack.Count > 0) { continue; }
                    coroutine.stopped = true;
                    coroutine.owner.routines.Remove(coroutine);
                    return;
                }
                coroutine.resumeFrame = frame + 1;
                coroutine.until = 0;
                coroutine.operation = null;
                // Any other yielded value, null included, resumes next frame. Unity instead waits
                // for a yielded Coroutine to finish, and resumes WaitForEndOfFrame and
                // WaitForFixedUpdate at their own points of the frame.
                switch (top.Current)
                {
                    case IEnumerator nested: coroutine.stack.Push(nested); continue;
                    case WaitForSecondsRealtime wait: coroutine.until = Time.Now + wait.seconds; break;
                    case AsyncOperation operation: coroutine.operation = operation; break;
                }
                return;
            }
        }

        internal static void Doom(Object target, float delay)
        {
            if (!(target is null)) { doomed.Add((target, Time.Now + delay)); }
        }

        internal static void DestroyNow(Object target)
        {
            // Destroying a Transform is silently ignored here, while Unity refuses it with a
            // logged error.
            if (target.destroyed || target is Transform) { return; }
            if (target is GameObject root)
            {
                var tree = root.GetComponentsInChildren<Transform>(true);
                foreach (var node in tree)
                {
                    // No OnDisable goes before OnDestroy here, unlike Unity.
                    foreach (var component in node.gameObject.components.ToArray())
                    {
                        if (component is MonoBehaviour behaviour && behaviour.awoken && !behaviour.destroyed) { Send(behaviour, "OnDestroy"); }
                    }
                }
                root.transform.Link(null);
                foreach (var node in tree)
                {
                    foreach (var component in node.gameObject.components) { Forget(component); }
                    node.gameObject.destroyed = true;
                    objects.Remove(node.gameObject);
                }
            }
            else if (target is Component component)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken) { Send(behaviour, "OnDestroy"); }
                component.gameObject.components.Remove(component);
                Forget(component);
            }
            else { target.destroyed = true; }
        }

        private static void Forget(Component component)
        {
            component.destroyed = true;
            if (component is MonoBehaviour behaviour)
            {
                behaviour.StopAllCoroutines();
                behaviours.Remove(behaviour);
            }
        }

        // Clones the hierarchy with each component's serialized state; references into the original point at the clones.
        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original is Component owned ? owned.gameObject : original as GameObject;
            if (source is null)
            {
                // A shallow copy, so lists and nested objects stay shared with the original, while
                // Unity clones such an object through serialization.
                var copy = (T)typeof(object).GetMethod("MemberwiseClone", Declared).Invoke(original, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = Mirror(source, map);
            foreach (var pair in map)
            {
                if (pair.Key is Component from && !(from is Transform)) { CopyFields(from, pair.Value, map); }
            }
            root.name = source.name + "(Clone)";
            root.transform.SetParent(parent, false);
            return (T)map[original];
        }

        private static GameObject Mirror(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { activeSelf = source.activeSelf };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var component in source.components)
            {
                if (!(component is Transform)) { map[component] = copy.Attach(component.GetType()); }
            }
            foreach (var child in source.transform.children) { Mirror(child.gameObject, map).transform.Link(copy.transform); }
            return copy;
        }

        // The engine's own components keep all their state; scripts keep their serialized fields.
        private static void CopyFields(Component from, Object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != typeof(Component); type = type.BaseType)
            {
                if (type == typeof(MonoBehaviour)) { continue; }
                bool engine = type.Assembly == typeof(Object).Assembly;
                foreach (var field in type.GetFields(Declared))
                {
                    if (engine || JsonUtility.Serialized(field)) { field.SetValue(to, CopyValue(field.GetValue(from), map, 0)); }
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value is null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum) { return value; }
            if (value is Object reference) { return map.TryGetValue(reference, out var clone) ? clone : reference; }
            var type = value.GetType();
            if (depth > 10) { return value; }
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) { copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i); }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) { list.Add(CopyValue(item, map, depth + 1)); }
                return list;
            }
            bool engine = type.Assembly == typeof(Object).Assembly;
            if (!engine && !type.IsDefined(typeof(SerializableAttribute), false)) { return value; }
            // A boxed struct arrives here as a fresh copy already.
            var result = type.IsValueType ? value : typeof(object).GetMethod("MemberwiseClone", Declared).Invoke(value, null);
            for (var level = type; level != null && level != typeof(object); level = level.BaseType)
            {
                foreach (var field in level.GetFields(Declared))
                {
                    if (engine || JsonUtility.Serialized(field)) { field.SetValue(result, CopyValue(field.GetValue(value), map, depth + 1)); }
                }
            }
            return result;
        }
    }
}
