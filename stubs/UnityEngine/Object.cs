// Stand-in for the Unity engine: objects, game objects, components and the transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SN = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public string name
        {
            get { return this is Component component ? component.gameObject.name : objectName; }
            set { if (this is Component component) { component.gameObject.name = value; } else { objectName = value; } }
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object => PlayerLoop.Instantiate(original, parent);

        // Gone at the end of the frame, or at the end of the frame after the delay.
        public static void Destroy(Object obj, float t = 0f) => PlayerLoop.Doom(obj, t);

        // A destroyed object compares equal to null, as the game's null checks expect.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only runs the constructor here, while Unity's CreateInstance also sends Awake and
        /// OnEnable to the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
            if (inScene) { PlayerLoop.objects.Add(this); }
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        // The first active object of that name in the scene.
        public static GameObject Find(string name) => PlayerLoop.objects.Find(node => node.name == name && node.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<Renderer>().sharedMaterial = PlayerLoop.DefaultMaterial;
            primitive.AddComponent<Collider>();
            return primitive;
        }

        /// <summary>
        /// Only Awake reaches scripts that become active here, while Unity also sends OnEnable on
        /// activation and OnDisable on deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value) { return; }
            activeSelf = value;
            PlayerLoop.Wake(this);
        }

        /// <summary>
        /// Sends Awake only, while Unity also sends OnEnable to an enabled script added in an
        /// active hierarchy.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Attach(typeof(T));
            component.OnAdded();
            if (component is MonoBehaviour behaviour && activeInHierarchy) { PlayerLoop.Awaken(behaviour); }
            return component;
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) { PlayerLoop.behaviours.Add(behaviour); }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        // Depth first, this object first; inactive objects only when asked for.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) { Collect(this, includeInactive, found); }
            return found.ToArray();
        }

        private static void Collect<T>(GameObject node, bool includeInactive, List<T> found)
        {
            found.AddRange(node.components.OfType<T>());
            foreach (var child in node.transform.children)
            {
                if (includeInactive || child.gameObject.activeSelf) { Collect(child.gameObject, includeInactive, found); }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal virtual void OnAdded() { }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends neither OnEnable nor OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        // Runs the routine at once up to its first yield.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            routines.Add(coroutine);
            PlayerLoop.Step(coroutine);
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (var coroutine in routines) { coroutine.stopped = true; }
            routines.Clear();
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool stopped;
        internal long resumeFrame;
        internal double until;
        internal AsyncOperation operation;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        internal bool Ready => PlayerLoop.frame >= resumeFrame && Time.Now >= until && (operation is null || operation.isDone);
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent => parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.Identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Vector3 position
        {
            get { return parentTransform is null ? localPosition : Vector3.From(SN.Vector3.Transform(localPosition.N, parentTransform.Matrix())); }
            set
            {
                if (parentTransform is null) { localPosition = value; return; }
                SN.Matrix4x4.Invert(parentTransform.Matrix(), out var inverse);
                localPosition = Vector3.From(SN.Vector3.Transform(value.N, inverse));
            }
        }

        public Quaternion rotation
        {
            get { return parentTransform is null ? localRotation : Quaternion.Combine(parentTransform.rotation, localRotation); }
            set { localRotation = parentTransform is null ? value : Quaternion.Combine(Quaternion.Inverse(parentTransform.rotation), value); }
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position, worldScale = LossyScale();
            Quaternion worldRotation = rotation;
            Link(parent);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var parentScale = parent is null ? Vector3.one : parent.LossyScale();
                localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
            }
            PlayerLoop.Wake(gameObject);
        }

        // Re-parents without sending any message; Instantiate wakes the clone once it is complete.
        internal void Link(Transform parent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }

        internal SN.Matrix4x4 Matrix()
        {
            var local = SN.Matrix4x4.CreateScale(localScale.N) * SN.Matrix4x4.CreateFromQuaternion(localRotation.N) *
                SN.Matrix4x4.CreateTranslation(localPosition.N);
            return parentTransform is null ? local : local * parentTransform.Matrix();
        }

        private Vector3 LossyScale()
        {
            var scale = localScale;
            for (var node = parentTransform; !(node is null); node = node.parentTransform)
            {
                scale = new Vector3(scale.x * node.localScale.x, scale.y * node.localScale.y, scale.z * node.localScale.z);
            }
            return scale;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}
