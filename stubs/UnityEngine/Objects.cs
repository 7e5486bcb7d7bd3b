// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, Behaviour, MonoBehaviour, coroutines (engine not available here)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

[Flags]
public enum HideFlags { HideAndDontSave = 61 }

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) { this.order = order; }
    public int order { get; }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

public class Object
{
    static int nextId;
    static readonly List<Object> live = new();
    static int deadCount;
    internal bool destroyed;
    int id;
    string objName = "";

    public Object() { id = System.Threading.Interlocked.Increment(ref nextId); lock (live) live.Add(this); }

    public string name
    {
        get => this is Component c && c.go is not null ? c.go.name : objName;
        set { if (this is Component c && c.go is not null) c.go.name = value; else objName = value ?? ""; }
    }
    public HideFlags hideFlags { get; set; }
    public override string ToString() => $"{name} ({GetType().FullName})";
    public override int GetHashCode() => id;
    public override bool Equals(object other) => ReferenceEquals(this, other) || other == null && destroyed;

    public static implicit operator bool(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
        if (an || bn) return an && bn;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);

    internal virtual void OnDestroyInternal() { }

    /// <summary>
    /// Destruction happens at once in this stub, and OnDisable and OnDestroy are sent during the
    /// call. Unity's Destroy defers the actual destruction until after the current Update loop, so
    /// there the object still looks alive for the rest of that frame.
    /// </summary>
    public static void Destroy(Object obj) => DestroyImmediate(obj);
    public static void DestroyImmediate(Object obj)
    {
        if (obj is null || obj.destroyed) return;
        if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
        obj.destroyed = true;
        obj.OnDestroyInternal();
        lock (live)
        {
            if (++deadCount > 256 && deadCount > live.Count / 2) { live.RemoveAll(o => o.destroyed); deadCount = 0; }
        }
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
    public static Object Instantiate(Object original)
    {
        if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
        var copy = original.CloneObject();
        copy.name = original.name + "(Clone)";
        return copy;
    }
    internal virtual Object CloneObject()
    {
        var copy = (Object)MemberwiseClone();
        copy.RegisterClone();
        return copy;
    }
    internal void RegisterClone()
    {
        id = System.Threading.Interlocked.Increment(ref nextId);
        destroyed = false;
        lock (live) live.Add(this);
    }

    internal static List<T> All<T>(Func<T, bool> keep = null) where T : class
    {
        lock (live) return live.Where(o => !o.destroyed).OfType<T>().Where(o => keep == null || keep(o)).ToList();
    }
}

public class GameObject : Object
{
    internal readonly List<Component> components = new();

    public GameObject(string name) { this.name = name; components.Add(new Transform { go = this }); }
    public GameObject(string name, params Type[] types) : this(name) { foreach (var t in types) AddComponent(t); }

    public Transform transform => (Transform)components[0];
    public string tag { get; set; } = "Untagged";
    /// <summary>
    /// Only destruction makes a GameObject inactive in this stub, which has no SetActive. In Unity,
    /// activeInHierarchy also turns false when the object itself or any of its parents is
    /// deactivated.
    /// </summary>
    public bool activeInHierarchy => !destroyed;


    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException($"AddComponent with type {type} is not a Component type.");
        if (type == typeof(Transform)) return transform;
        var c = (Component)Activator.CreateInstance(type, true);
        c.go = this;
        components.Add(c);
        if (c is Behaviour b) b.Attached();
        return c;
    }

    public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
    public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
    public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
    public T[] GetComponentsInChildren<T>(bool includeInactive) =>
        transform.SelfAndDescendants().Where(t => includeInactive || t.go.activeInHierarchy).SelectMany(t => t.go.GetComponents<T>()).ToArray();

    /// <summary>
    /// Only an exact name match is found here. Unity's GameObject.Find also treats a name that
    /// contains '/' as a path down the hierarchy.
    /// </summary>
    public static GameObject Find(string name) => All<GameObject>(g => g.activeInHierarchy && g.name == name).FirstOrDefault();

    internal override void OnDestroyInternal()
    {
        foreach (Transform child in transform.children.ToArray()) DestroyImmediate(child.go);
        foreach (var c in components.ToArray())
        {
            if (c is Transform) { c.destroyed = true; continue; }
            DestroyImmediate(c);
        }
        transform.SetParent(null);
    }

    internal override Object CloneObject()
    {
        var copy = new GameObject(name) { tag = tag, hideFlags = hideFlags };
        var t = transform;
        copy.transform.localPosition = t.localPosition; copy.transform.localRotation = t.localRotation; copy.transform.localScale = t.localScale;
        foreach (var c in components.Skip(1))
        {
            var n = (Component)c.CloneComponent();
            n.go = copy;
            copy.components.Add(n);
            if (n is Behaviour b) b.Attached();
        }
        foreach (Transform child in t.children.ToArray())
        {
            ((GameObject)child.go.CloneObject()).transform.SetParent(copy.transform, false);
        }
        return copy;
    }
}

public class Component : Object
{
    internal GameObject go;
    public GameObject gameObject => go;
    public Transform transform => go?.transform;
    public T GetComponent<T>() => go.GetComponent<T>();
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
    internal override void OnDestroyInternal() => go?.components.RemoveAll(c => ReferenceEquals(c, this));
    internal virtual Object CloneComponent()
    {
        var copy = (Component)MemberwiseClone();
        copy.RegisterClone();
        return copy;
    }
    internal override Object CloneObject() => go.CloneObject() is GameObject g ? g.GetComponent(GetType()) : null;
}

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    Transform parentT;
    Vector3 localPos, localScl = Vector3.one;
    Quaternion localRot = Quaternion.identity;

    public Vector3 localPosition { get => localPos; set => localPos = value; }
    public Quaternion localRotation { get => localRot; set => localRot = Quaternion.CheckUnit(value); }
    public Vector3 localScale { get => localScl; set => localScl = value; }
    public Transform parent { get => parentT; set => SetParent(value); }

    public Vector3 position
    {
        get => parentT is null ? localPos : parentT.TransformPoint(localPos);
        set => localPos = parentT is null ? value : parentT.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => parentT is null ? localRot : parentT.rotation * localRot;
        set { value = Quaternion.CheckUnit(value); localRot = parentT is null ? value : Quaternion.Normalize(Quaternion.Inverse(parentT.rotation) * value); }
    }
    public Vector3 lossyScale { get { var s = localScl; for (var p = parentT; p is not null; p = p.parentT) s = Vector3.Scale(s, p.localScl); return s; } }
    public Matrix4x4 localToWorldMatrix => parentT is null ? Matrix4x4.TRS(localPos, localRot, localScl) : parentT.localToWorldMatrix * Matrix4x4.TRS(localPos, localRot, localScl);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, parentT)) return;
        for (var a = p; a is not null; a = a.parentT) if (ReferenceEquals(a, this)) return;
        Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
        parentT?.children.RemoveAll(c => ReferenceEquals(c, this));
        parentT = p;
        p?.children.Add(this);
        if (worldPositionStays)
        {
            position = wp;
            rotation = wr;
            var ps = p is null ? Vector3.one : p.lossyScale;
            localScl = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
        }
    }
    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
        {
            t = t.children.FirstOrDefault(c => c.go.name == part);
            if (t is null) return null;
        }
        return t;
    }
    internal IEnumerable<Transform> SelfAndDescendants()
    {
        yield return this;
        foreach (var c in children.ToArray()) foreach (var d in c.SelfAndDescendants()) yield return d;
    }
}

public class Behaviour : Component
{
    bool isEnabled = true;
    internal bool awoken, started;
    internal int order;
    internal long creation;
    static long creationCounter;

    public bool enabled
    {
        get => isEnabled;
        set
        {
            if (isEnabled == value) return;
            bool was = isActiveAndEnabled;
            isEnabled = value;
            ActivationChanged(was);
        }
    }
    public bool isActiveAndEnabled => isEnabled && !destroyed && go is not null && go.activeInHierarchy;

    internal void Attached()
    {
        creation = ++creationCounter;
        order = GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        EngineLoop.Register(this);
        if (go.activeInHierarchy) { Awaken(); if (isActiveAndEnabled) EngineLoop.Send(this, "OnEnable"); }
    }
    void Awaken()
    {
        if (awoken) return;
        awoken = true;
        EngineLoop.Send(this, "Awake");
    }
    internal void ActivationChanged(bool was)
    {
        if (destroyed) return;
        if (go.activeInHierarchy) Awaken();
        bool now = isActiveAndEnabled;
        if (!awoken || was == now) return;
        if (now) EngineLoop.Send(this, "OnEnable");
        else
        {
            EngineLoop.Send(this, "OnDisable");
            if (!go.activeInHierarchy && this is MonoBehaviour mb) mb.StopAllCoroutines();
        }
    }
    internal override void OnDestroyInternal()
    {
        if (awoken)
        {
            if (isEnabled && go is not null) EngineLoop.Send(this, "OnDisable");
            EngineLoop.Send(this, "OnDestroy");
        }
        if (this is MonoBehaviour mb) mb.StopAllCoroutines();
        base.OnDestroyInternal();
    }
    internal override Object CloneComponent()
    {
        var b = (Behaviour)base.CloneComponent();
        b.awoken = false; b.started = false;
        return b;
    }
}

public class MonoBehaviour : Behaviour
{
    internal List<Coroutine> routines = new();
    internal override Object CloneComponent()
    {
        var m = (MonoBehaviour)base.CloneComponent();
        m.routines = new List<Coroutine>();
        return m;
    }

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (go is null || !go.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        var c = new Coroutine(this, routine);
        routines.Add(c);
        EngineLoop.StartRoutine(c);
        return c;
    }
    public void StopCoroutine(Coroutine c) { if (c is null) return; c.Stop(); routines.Remove(c); }
    public void StopAllCoroutines() { foreach (var c in routines.ToArray()) c.Stop(); routines.Clear(); }
}

public class YieldInstruction { }

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour Owner;
    internal readonly IEnumerator Root;
    internal readonly Stack<IEnumerator> Stack = new();
    internal object Waiting;
    internal int YieldFrame;
    internal bool Done;
    internal Coroutine(MonoBehaviour owner, IEnumerator root) { Owner = owner; Root = root; Stack.Push(root); }
    internal void Stop() { Done = true; Stack.Clear(); }
}

public sealed class WaitForEndOfFrame : YieldInstruction { }
