// Stand-in for Unity's object model: UnityEngine.Object (Unity's null rules, Instantiate, Destroy, Find*),
// GameObject, Component, Behaviour, MonoBehaviour (messages by reflection, coroutines), Transform and
// RectTransform (parent/child math), ScriptableObject, Resources, and SceneManagement (scenes built by
// registered builders).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The shared lists in World tie the model together: building a GameObject registers it there,
    /// and Instantiate, Destroy, SetActive, SetParent and the Find calls all read or change those
    /// lists. Activation changes run through ActiveChanged, which sends Awake, OnEnable and
    /// OnDisable down the hierarchy and stops coroutines owned by objects that become inactive.
    /// Destroy with a delay only queues the object, and the object goes only when ProcessDestroys
    /// runs. A started coroutine runs to its first yield at once, and after that only RunCoroutines
    /// resumes it, so both of these must be called every frame for delays and waits to complete.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
    }

    public class Object : Il2CppSystem.Object
    {
        internal string m_Name = "";
        internal bool m_Destroyed;

        public Object() { }

        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get => m_Name; set => m_Name = value; }


        public static implicit operator bool(Object o) => World.Alive(o);

        public static bool operator ==(Object a, Object b)
        {
            bool la = World.Alive(a), lb = World.Alive(b);
            return la && lb ? ReferenceEquals(a, b) : la == lb;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !World.Alive(this);

        public override int GetHashCode() => Pointer.GetHashCode();

        public override string ToString() => World.Alive(this) ? $"{name} ({GetType().FullName})" : "null";

        public static T Instantiate<T>(T original) where T : Object => World.Clone(original, null, true, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            World.Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            World.Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            World.Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            World.Clone(original, parent, true, position, rotation);

        /// <summary>Destroyed at the end of the frame (or t seconds of game time later).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (World.Alive(obj)) World.Pending.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) => World.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Calling this on a child marks the whole root hierarchy as kept here, whereas Unity
            // keeps only root objects and warns for a child.
            if (go != null) go.transform.root.gameObject.m_DontDestroy = true;
        }

        public static T FindObjectOfType<T>() where T : Object => World.Find<T>(false, false).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => World.Find<T>(false, false).ToArray();
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: inactive ones and assets too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => World.Find<T>(true, true).ToArray();
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }

        public ScriptableObject(IntPtr pointer) : base(pointer) { }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)World.Create(typeof(T));
            World.Assets.Add(so);
            World.Call(so, "Awake");
            World.Call(so, "OnEnable");
            return so;
        }
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad,
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new();
        internal bool m_ActiveSelf = true;
        internal bool m_DontDestroy;
        internal Scene m_Scene;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            m_Name = name ?? "";
            m_Scene = SceneManager.GetActiveScene();
            transform = new Transform();
            Attach(transform);
            World.Objects.Add(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (transform.m_Parent == null || transform.m_Parent.gameObject.activeInHierarchy);

        public Scene scene
        {
            get
            {
                GameObject root = transform.root.gameObject;
                return root.m_DontDestroy ? SceneManager.DontDestroyScene : root.m_Scene;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) World.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                throw new ArgumentException($"AddComponent: {type.Name} is not a concrete Component type");
            }
            if (type == typeof(Transform) || type == typeof(RectTransform))
            {
                if (type == typeof(RectTransform)) UseRectTransform();
                return transform;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            }
            var c = (Component)World.Create(type);
            Attach(c);
            if (activeInHierarchy && c is Behaviour b) World.Wake(b);
            return c;
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        /// <summary>Swaps the plain Transform for a RectTransform in place, as Unity does for UI objects.</summary>
        internal void UseRectTransform()
        {
            Transform old = transform;
            if (old is RectTransform) return;
            var rt = new RectTransform
            {
                m_GameObject = this, m_LocalPosition = old.m_LocalPosition, m_LocalRotation = old.m_LocalRotation,
                m_LocalScale = old.m_LocalScale, m_Parent = old.m_Parent,
            };
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            rt.m_Children.AddRange(old.m_Children);
            foreach (Transform child in rt.m_Children) child.m_Parent = rt;
            m_Components[0] = rt;
            transform = rt;
            old.m_Destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t) return t;
            }
            return default;
        }

        public Component GetComponent(Type type) => m_Components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => m_Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => World.InChildren<T>(this, includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => World.InChildren<T>(this, includeInactive).ToArray();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null) return found;
                }
            }
            return default;
        }

        /// <summary>The first active object with that name.</summary>
        public static GameObject Find(string name) =>
            World.Objects.FirstOrDefault(go => World.Alive(go) && go.m_Name == name && go.activeInHierarchy);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public Component() { }

        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        public override string name
        {
            get => m_GameObject != null ? m_GameObject.name : m_Name;
            set
            {
                if (m_GameObject != null) m_GameObject.name = value;
                else m_Name = value;
            }
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        internal bool m_Awoken;

        public Behaviour() { }

        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Awoken && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy)
                {
                    World.Call(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;

        public MonoBehaviour() { }

        public MonoBehaviour(IntPtr pointer) : base(pointer) { }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine { Owner = this };
            c.Stack.Push(routine);
            World.Coroutines.Add(c);
            World.Step(c);
            return c;
        }


    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new();
        internal bool Done, EndOfFrame, Realtime;
        internal float ResumeAt = float.NegativeInfinity;
        internal Coroutine WaitFor;
        internal int SteppedFrame = -1;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSecondsRealtime(float time) => Seconds = time;
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new();

        internal Transform() { }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }

        public Transform root => m_Parent == null ? this : m_Parent.root;
        public int childCount => m_Children.Count;

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }

        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = Quaternion.Normalize(value); }

        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }


        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent == null ? local : m_Parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition), m_LocalScale);
        }

        private static Vector3 Divide(Vector3 v, Vector3 s) =>
            new(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent)) return;
            if (p != null && p.IsChildOf(this))
            {
                Debug.LogError($"Can't parent '{name}' under its own child '{p.name}'");
                return;
            }
            GameObject go = gameObject;
            bool was = go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                m_LocalScale = p == null ? ws : Divide(ws, p.lossyScale);
            }
            if (was != go.activeInHierarchy) World.ActiveChanged(go, !was);
        }

        public Transform GetChild(int index) => m_Children[index];

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
            {
                if (ReferenceEquals(t, p)) return true;
            }
            return false;
        }

        /// <summary>A child by name, or by a path of names ("a/b").</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.m_Children.FirstOrDefault(c => c.gameObject.m_Name == part);
                if (t == null) return null;
            }
            return t;
        }

        /// <summary>
        /// A root object always reports index 0 here, and SetSiblingIndex below does nothing for
        /// roots, whereas Unity orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => m_Parent != null ? m_Parent.m_Children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }


        public IEnumerator GetEnumerator() => m_Children.ToList().GetEnumerator();
    }

    /// <summary>Plain stored layout values; rect follows the anchors inside the parent's rect.</summary>
    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 parentSize = m_Parent is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }

    /// <summary>The live objects, assets, pending destroys and coroutines, and the lifecycle rules.</summary>
    internal static class World
    {
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<Object> Assets = new();
        internal static readonly List<(Object Obj, float At)> Pending = new();
        internal static readonly List<Coroutine> Coroutines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        internal static bool Alive(Object o) => o is not null && !o.m_Destroyed;

        internal static object Create(Type type)
        {
            ConstructorInfo withPtr = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(IntPtr) }, null);
            try
            {
                return withPtr != null
                    ? withPtr.Invoke(new object[] { Il2CppObjectBase.NewPointer() })
                    : Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static MethodInfo Method(Type type, string message)
        {
            if (!Methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                Methods[(type, message)] = m;
            }
            return m;
        }

        internal static bool Has(Object target, string message) => Method(target.GetType(), message) != null;

        /// <summary>Sends a message; an exception is printed as Unity does and goes no further.</summary>
        internal static object Call(Object target, string message)
        {
            MethodInfo m = Method(target.GetType(), message);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Report(target, message, e.InnerException ?? e);
                return null;
            }
        }

        internal static void Report(object target, string message, Exception e) =>
            Console.Out.WriteLine($"[Unity] Exception in {target.GetType().Name}.{message}: {e}");

        internal static void Wake(Behaviour b)
        {
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Call(b, "Awake");
            }
            if (b.m_Enabled && Alive(b)) Call(b, "OnEnable");
        }

        /// <summary>go's activeInHierarchy flipped: wake or disable it and the children that follow it.</summary>
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.m_Components.ToList())
            {
                if (c is not Behaviour b || !Alive(b)) continue;
                if (nowActive) Wake(b);
                else if (b.m_Enabled && b.m_Awoken) Call(b, "OnDisable");
            }
            if (!nowActive)
            {
                foreach (Coroutine co in Coroutines)
                {
                    if (co.Owner != null && ReferenceEquals(co.Owner.m_GameObject, go)) co.Done = true;
                }
            }
            foreach (Transform child in go.transform.m_Children.ToList())
            {
                if (child.gameObject.m_ActiveSelf) ActiveChanged(child.gameObject, nowActive);
            }
        }

        internal static IEnumerable<T> InChildren<T>(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) yield break;
            foreach (T c in go.m_Components.OfType<T>().ToList()) yield return c;
            foreach (Transform child in go.transform.m_Children.ToList())
            {
                foreach (T c in InChildren<T>(child.gameObject, includeInactive)) yield return c;
            }
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive, bool includeAssets) where T : Object
        {
            foreach (GameObject go in Objects.ToList())
            {
                if (!Alive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (T c in go.m_Components.OfType<T>().ToList()) yield return c;
            }
            if (includeAssets)
            {
                foreach (T a in Assets.OfType<T>().ToList()) yield return a;
            }
        }

        /// <summary>Runs a coroutine until its next yield (into nested enumerators, which run inside it).</summary>
        internal static void Step(Coroutine c)
        {
            c.SteppedFrame = Time.frameCount;
            while (!c.Done)
            {
                if (c.Stack.Count == 0)
                {
                    c.Done = true;
                    return;
                }
                IEnumerator top = c.Stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        c.Stack.Pop();
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Report(c.Owner, "Coroutine", e);
                    c.Done = true;
                    return;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        (c.ResumeAt, c.Realtime) = (Time.time + w.Seconds, false);
                        return;
                    case WaitForSecondsRealtime w:
                        (c.ResumeAt, c.Realtime) = (Time.realtimeSinceStartup + w.Seconds, true);
                        return;
                    case WaitForEndOfFrame:
                        c.EndOfFrame = true;
                        return;
                    case Coroutine other:
                        c.WaitFor = other;
                        return;
                    case IEnumerator nested:
                        c.Stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
        }

        internal static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in Coroutines.ToList())
            {
                if (!c.Done && (!Alive(c.Owner) || !c.Owner.m_GameObject.activeInHierarchy)) c.Done = true;
                if (c.Done || c.EndOfFrame != endOfFrame || (!endOfFrame && c.SteppedFrame == Time.frameCount))
                {
                    continue;
                }
                if (c.WaitFor != null && !c.WaitFor.Done || (c.Realtime ? Time.realtimeSinceStartup : Time.time) < c.ResumeAt)
                {
                    continue;
                }
                c.WaitFor = null;
                c.EndOfFrame = false;
                c.ResumeAt = float.NegativeInfinity;
                Step(c);
            }
            Coroutines.RemoveAll(c => c.Done);
        }

        internal static void ProcessDestroys()
        {
            List<(Object Obj, float At)> due = Pending.Where(p => p.At <= Time.time).ToList();
            Pending.RemoveAll(p => p.At <= Time.time || !Alive(p.Obj));
            foreach ((Object obj, float _) in due) DestroyNow(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    bool active = go.activeInHierarchy;
                    go.transform.m_Parent?.m_Children.Remove(go.transform);
                    go.transform.m_Parent = null;
                    DestroyTree(go, active);
                    Objects.RemoveAll(o => o.m_Destroyed);
                    break;
                case Transform:
                    Debug.LogError("Can't destroy Transform component; destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c, c.m_GameObject != null && c.m_GameObject.activeInHierarchy);
                    c.m_GameObject?.m_Components.Remove(c);
                    break;
                default:
                    obj.m_Destroyed = true;
                    Assets.Remove(obj);
                    break;
            }
        }

        private static void DestroyTree(GameObject go, bool active)
        {
            foreach (Component c in go.m_Components.ToList()) DestroyComponent(c, active);
            go.m_Destroyed = true;
            foreach (Transform child in go.transform.m_Children.ToList())
            {
                DestroyTree(child.gameObject, active && child.gameObject.m_ActiveSelf);
            }
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c.m_Destroyed) return;
            if (c is Behaviour b)
            {
                if (active && b.m_Enabled && b.m_Awoken) Call(b, "OnDisable");
                if (b.m_Awoken) Call(b, "OnDestroy");
            }
            c.m_Destroyed = true;
        }

        // ---------------------------------------------------------------- Instantiate

        internal static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_GameObject;
            // Only GameObjects and components can be cloned here; Unity can also instantiate other
            // objects such as ScriptableObject assets, but this throws for them.
            if (srcGo == null)
            {
                throw new NotSupportedException("This stand-in clones GameObjects and components only.");
            }

            var map = new Dictionary<Object, Object>();
            GameObject root = Build(srcGo, map);
            foreach (KeyValuePair<Object, Object> kv in map)
            {
                if (kv.Key is Component src) CopyFields(src, kv.Value, map);
            }

            Transform rt = root.transform, srcT = srcGo.transform;
            if (parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
            }
            if (pos.HasValue) rt.SetPositionAndRotation(pos.Value, rot.Value);
            else if (parent == null || worldStays) rt.SetPositionAndRotation(srcT.position, srcT.rotation);
            root.m_Name = srcGo.m_Name + "(Clone)";
            if (root.activeInHierarchy) ActiveChanged(root, true);
            return original is GameObject ? (T)(Object)root : (T)map[original];
        }

        private static GameObject Build(GameObject src, Dictionary<Object, Object> map)
        {
            var dst = new GameObject(src.m_Name) { m_ActiveSelf = src.m_ActiveSelf, layer = src.layer, tag = src.tag };
            if (src.transform is RectTransform) dst.UseRectTransform();
            map[src] = dst;
            map[src.transform] = dst.transform;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)Create(c.GetType());
                dst.Attach(nc);
                map[c] = nc;
            }
            foreach (Transform child in src.transform.m_Children)
            {
                GameObject d = Build(child.gameObject, map);
                d.transform.m_Parent = dst.transform;
                dst.transform.m_Children.Add(d.transform);
            }
            return dst;
        }

        /// <summary>Copies fields below the engine's own base classes; references into the copied
        /// hierarchy are pointed at the copies, and events come out without runtime listeners.</summary>
        private static void CopyFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            if (src is Transform st)
            {
                var dt = (Transform)dst;
                dt.m_LocalPosition = st.m_LocalPosition;
                dt.m_LocalRotation = st.m_LocalRotation;
                dt.m_LocalScale = st.m_LocalScale;
            }
            if (src is Behaviour sb) ((Behaviour)dst).m_Enabled = sb.m_Enabled;
            for (Type t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                 && t != typeof(Transform) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // All instance fields not marked NonSerialized are copied here, including
                    // private ones without SerializeField and types Unity does not serialize, such
                    // as dictionaries. Values of plain classes are passed by reference through
                    // Remap, so the clone shares them with the source, whereas Unity gives the
                    // clone its own copy of serialized class fields.
                    if (!f.IsNotSerialized) f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case UnityEngine.Events.UnityEventBase e:
                    return e.CloneForInstantiate();
                case Array a:
                    var arr = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                    {
                        for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    }
                    return arr;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(Remap(item, map));
                    return copy;
                default:
                    return value;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_Handle;
        internal string m_Name;

        internal Scene(int handle, string name)
        {
            m_Handle = handle;
            m_Name = name;
        }

        public string name => m_Name;
        public bool IsValid() => m_Handle != 0;
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> Builders = new();
        private static Scene _active = new(1, "Startup");
        internal static readonly Scene DontDestroyScene = new(-1, "DontDestroyOnLoad");

        /// <summary>Stand-in only: what builds the scene's objects when it is loaded.</summary>
        public static void RegisterBuilder(string name, Action build) => Builders[name] = build;

        public static Scene GetActiveScene() => _active;

        /// <summary>Destroys every root object not kept with DontDestroyOnLoad, then builds the scene.</summary>
        public static void LoadScene(string sceneName)
        {
            if (!Builders.TryGetValue(sceneName, out Action build))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            // Unloading and building happen synchronously inside this call, whereas Unity
            // completes a single-mode LoadScene on the next frame.
            foreach (GameObject go in World.Objects.ToList())
            {
                if (World.Alive(go) && go.transform.m_Parent == null && !go.m_DontDestroy) World.DestroyNow(go);
            }
            _active = new Scene(_active.m_Handle + 1, sceneName);
            build();
        }
    }
}
