// Stand-in for UnityEngine (core), used only to build and run this repo here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class Object
{
    static int nextId;
    [NonSerialized] readonly int id = ++nextId;
    [NonSerialized] internal bool destroyed, dying;
    [NonSerialized] string objectName = "";
    public string name
    {
        get => this is Component c && c.go is not null ? c.go.name : objectName;
        set { if (this is Component c && c.go is not null) c.go.name = value; else objectName = value; }
    }
    public override string ToString() => (this ? name : "null") + " (" + GetType().FullName + ")";
    public override bool Equals(object other) => ReferenceEquals(this, other) || other is null && !this;
    public override int GetHashCode() => id;
    static bool Dead(Object o) => o is null || o.destroyed;
    // A destroyed object compares equal to null and converts to false.
    public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !Dead(o);

    // Inside EngineLoop.Step it happens at the end of the frame (or after t seconds); outside a frame at once.
    public static void Destroy(Object obj, float t = 0f)
    {
        if (Dead(obj) || obj.dying) return;
        if (t <= 0f && !EngineLoop.InFrame) obj.DestroyNow(); else EngineLoop.Defer(obj, Time.time + Math.Max(0f, t));
    }
    public static void DestroyImmediate(Object obj) { if (!Dead(obj) && !obj.dying) obj.DestroyNow(); }
    internal virtual void DestroyNow() { dying = destroyed = true; }
    // The object's root moves to the scene that survives SceneManager.LoadScene.
    public static void DontDestroyOnLoad(Object target) { var g = Owner(target); if (g) g.transform.root.go.sceneData = SceneManager.Persistent; }
    // Not Unity API: makes a GameObject a prefab-like root asset: in no scene, never ticked or found, kept by LoadScene.
    public static void MarkAsAsset(Object target)
    { var g = Owner(target); if (!g) return; var before = g.States(); g.transform.Detach(); g.sceneData = null; GameObject.Apply(before); }
    static GameObject Owner(Object o) => o as GameObject ?? (o as Component)?.go;

    public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
    {
        var found = new List<T>();
        foreach (var g in GameObject.live.ToArray())
            if (!g.destroyed && g.scene.IsValid() && (includeInactive || g.activeInHierarchy))
            { if (g is T self) found.Add(self); found.AddRange(g.components.OfType<T>()); }
        return found.ToArray();
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, default);
    public static T Instantiate<T>(T original, Transform parent, bool worldSpace = false) where T : Object => (T)Clone(original, parent, worldSpace, null, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object => (T)Clone(original, parent, false, position, rotation);

    // Deep clone of a GameObject hierarchy: each component's fields are copied (shallow, except [NonSerialized], readonly
    // and delegate fields), references into the hierarchy go to the clones, the root gets "(Clone)", then Awake/OnEnable run.
    static Object Clone(Object original, Transform parent, bool world, Vector3? position, Quaternion rotation)
    {
        if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        var map = new Dictionary<Object, Object>();
        var src = Owner(original);
        if (src is null)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            map[original] = copy; CopyFields(original, copy, map); copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject) { EngineLoop.Send(copy, "Awake"); EngineLoop.Send(copy, "OnEnable"); }
            return copy;
        }
        var root = CloneTree(src, map);
        foreach (var pair in map) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
        root.name = src.name + "(Clone)";
        if (parent is null) root.sceneData = SceneManager.Active;
        else { root.transform.Attach(parent); if (world) { root.transform.position = src.transform.position; root.transform.rotation = src.transform.rotation; } }
        if (position.HasValue) { root.transform.position = position.Value; root.transform.rotation = rotation; }
        GameObject.Apply(root.Subtree().Select(g => (g, false)).ToList());
        return map[original];
    }
    static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
    {
        var g = new GameObject(null, src.name, src.transform.GetType()) { layer = src.layer, tag = src.tag, activeSelf = src.activeSelf };
        map[src] = g; map[src.transform] = g.transform;
        foreach (var c in src.components.Where(c => c is not Transform))
        { var k = (Component)Activator.CreateInstance(c.GetType(), true); k.go = g; g.components.Add(k); map[c] = k; }
        foreach (var child in src.transform.children) CloneTree(child.go, map).transform.Attach(g.transform);
        return g;
    }
#pragma warning disable SYSLIB0050 // [NonSerialized] marks what Instantiate must not copy
    /// <summary>
    /// Unity's Instantiate copies only serialized fields (public or marked SerializeField, of
    /// serializable types) and gives every other field its initial value. This stub copies every
    /// instance field that is not NonSerialized, readonly or a delegate, so private fields,
    /// auto-property backing fields and dictionaries are copied as well. Class-typed values other
    /// than Objects, arrays and List&lt;&gt; end up shared by reference between the original and
    /// the clone.
    /// </summary>
    static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
    {
        for (var t = from.GetType(); t != typeof(Object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if ((f.Attributes & FieldAttributes.NotSerialized) == 0 && !f.IsInitOnly && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                    f.SetValue(to, Remap(f.GetValue(from), map));
    }
#pragma warning restore SYSLIB0050
    static object Remap(object v, Dictionary<Object, Object> map)
    {
        switch (v)
        {
            case Object o: return map.TryGetValue(o, out var m) ? m : o;
            case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType(), true); // runtime listeners stay behind
            case Array a when a.Rank == 1:
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var list = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in l) list.Add(Remap(x, map));
                return list;
            default: return v;
        }
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> live = new();
    internal readonly List<Component> components = new();
    internal SceneData sceneData;
    public Transform transform { get; private set; }
    public GameObject gameObject => this;
    public bool activeSelf { get; internal set; } = true;
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(SceneManager.Active, name, typeof(Transform)) { }
    public GameObject(string name, params Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }
    internal GameObject(SceneData scene, string name, Type transformType)
    {
        this.name = name; sceneData = scene; live.Add(this);
        transform = (Transform)Activator.CreateInstance(transformType, true); transform.go = this; components.Add(transform);
    }
    public bool activeInHierarchy => activeSelf && !destroyed && (transform.parentT is { } p ? p.go.activeInHierarchy : sceneData is { loaded: true });
    public Scene scene => new(transform.root.go.sceneData);
    public bool CompareTag(string value) => tag == value;

    // Awake runs when the object is (or first becomes) active in the hierarchy, then OnEnable if enabled.
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract) throw new ArgumentException("Cannot add component of type " + type);
        if (typeof(Transform).IsAssignableFrom(type))
        {
            if (type == typeof(RectTransform) && transform is not RectTransform) MakeRect();
            return type.IsInstanceOfType(transform) ? transform : throw new InvalidOperationException("A GameObject has exactly one Transform.");
        }
        foreach (RequireComponent need in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var t in need.types) if (GetComponent(t) is null) AddComponent(t);
        Component c = null;
        try { c = (Component)Activator.CreateInstance(type, true); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        c.go = this; components.Add(c);
        if (activeInHierarchy) Activate(c);
        return c;
    }
    void MakeRect() // RectTransform replaces the plain Transform in place
    {
        var old = transform; var rect = new RectTransform { go = this, parentT = old.parentT };
        if (old.parentT is { } p) p.children[p.children.IndexOf(old)] = rect;
        foreach (var child in old.children) { child.parentT = rect; rect.children.Add(child); }
        rect.LocalPos = old.localPosition; rect.localRotation = old.localRotation; rect.localScale = old.localScale;
        components[0] = transform = rect; old.destroyed = true;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Subtree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t is not null; t = t.parentT)
            if ((includeInactive || t.go.activeInHierarchy) && t.go.GetComponent<T>() is { } x) return x;
        return default;
    }

    // Objects whose activeInHierarchy changes get OnEnable (after a first Awake) or OnDisable.
    public void SetActive(bool value) { if (activeSelf == value) return; var before = States(); activeSelf = value; Apply(before); }
    internal List<GameObject> Subtree() { var all = new List<GameObject>(); Walk(transform, all); return all; }
    static void Walk(Transform t, List<GameObject> all) { all.Add(t.go); foreach (var c in t.children) Walk(c, all); }
    internal List<(GameObject, bool)> States() => Subtree().Select(g => (g, g.activeInHierarchy)).ToList();
    internal static void Apply(List<(GameObject g, bool was)> before)
    {
        foreach (var (g, was) in before)
            if (!g.destroyed && g.activeInHierarchy != was) foreach (var c in g.components.ToArray()) if (was) Deactivate(c); else Activate(c);
    }
    static void Activate(Component c)
    {
        if (c is not MonoBehaviour m || m.destroyed) return;
        if (!m.awoken) { m.awoken = true; EngineLoop.Send(m, "Awake"); }
        if (m.enabled && !m.destroyed && m.go.activeInHierarchy) EngineLoop.Send(m, "OnEnable");
    }
    static void Deactivate(Component c) { if (c is MonoBehaviour m && m.awoken && m.enabled) EngineLoop.Send(m, "OnDisable"); }
    internal override void DestroyNow() // OnDisable, then OnDestroy on the whole subtree; then it is gone
    {
        var tree = Subtree();
        foreach (var g in tree) g.dying = true;
        foreach (var g in tree) if (g.activeInHierarchy) foreach (var c in g.components.ToArray()) Deactivate(c);
        foreach (var g in tree) foreach (var c in g.components.ToArray()) if (c is MonoBehaviour m && m.awoken) EngineLoop.Send(m, "OnDestroy");
        transform.parentT?.children.Remove(transform);
        foreach (var g in tree) { g.destroyed = true; foreach (var c in g.components) c.destroyed = c.dying = true; live.Remove(g); }
    }
}

public class Component : Object
{
    [NonSerialized] internal GameObject go;
    [NonSerialized] internal bool awoken, started;
    public GameObject gameObject => go;
    public Transform transform => go?.transform;
    public string tag { get => go.tag; set => go.tag = value; }
    public bool CompareTag(string value) => go.CompareTag(value);
    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(Type type) => go.GetComponent(type);
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    internal override void DestroyNow()
    {
        if (this is Transform) { Debug.LogError("Can't destroy the Transform of " + name + "."); return; }
        dying = true;
        if (this is MonoBehaviour m && m.awoken)
        { if (m.enabled && go.activeInHierarchy) EngineLoop.Send(m, "OnDisable"); EngineLoop.Send(m, "OnDestroy"); }
        go.components.Remove(this); destroyed = true;
    }
}

public class Behaviour : Component
{
    bool on = true;
    public bool enabled
    {
        get => on;
        set { if (on == value) return; on = value; if (this is MonoBehaviour && awoken && !destroyed && go.activeInHierarchy) EngineLoop.Send(this, value ? "OnEnable" : "OnDisable"); }
    }
    public bool isActiveAndEnabled => on && !destroyed && go is not null && go.activeInHierarchy;
}

public class MonoBehaviour : Behaviour { }

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    { var s = (ScriptableObject)Activator.CreateInstance(type, true); EngineLoop.Send(s, "Awake"); EngineLoop.Send(s, "OnEnable"); return s; }
    internal override void DestroyNow() { dying = true; EngineLoop.Send(this, "OnDisable"); EngineLoop.Send(this, "OnDestroy"); destroyed = true; }
}

public class Transform : Component
{
    [NonSerialized] internal Transform parentT;
    [NonSerialized] internal readonly List<Transform> children = new();
    Vector3 lp; Quaternion lr = Quaternion.identity; Vector3 ls = Vector3.one;
    internal virtual Vector3 LocalPos { get => lp; set => lp = value; }
    public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
    public Quaternion localRotation { get => lr; set => lr = value; }
    public Vector3 localScale { get => ls; set => ls = value; }
    public Vector3 position { get => parentT is null ? LocalPos : parentT.TransformPoint(LocalPos); set => LocalPos = parentT is null ? value : parentT.InverseTransformPoint(value); }
    public Quaternion rotation { get => parentT is null ? lr : parentT.rotation * lr; set => lr = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value; }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 TransformPoint(Vector3 p) { var v = lr * Vector3.Scale(ls, p) + LocalPos; return parentT is null ? v : parentT.TransformPoint(v); }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var v = Quaternion.Inverse(lr) * ((parentT is null ? p : parentT.InverseTransformPoint(p)) - LocalPos);
        return new Vector3(Div(v.x, ls.x), Div(v.y, ls.y), Div(v.z, ls.z));
    }
    static float Div(float a, float b) => b == 0f ? 0f : a / b;

    public Transform parent { get => parentT; set => SetParent(value, true); }
    public Transform root { get { var t = this; while (t.parentT is not null) t = t.parentT; return t; } }
    public int childCount => children.Count;
    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        if (ReferenceEquals(parent, parentT)) return;
        if (parent is not null && parent.IsChildOf(this)) throw new InvalidOperationException("Cannot parent a transform under itself.");
        var before = go.States(); var wp = position; var wr = rotation;
        Detach(); if (parent is not null) Attach(parent);
        if (worldPositionStays) { position = wp; rotation = wr; }
        GameObject.Apply(before);
    }
    internal void Detach() { if (parentT is null) return; go.sceneData = root.go.sceneData; parentT.children.Remove(this); parentT = null; }
    internal void Attach(Transform parent) { parentT = parent; parent.children.Add(this); }
    public bool IsChildOf(Transform parent) { for (var t = this; t is not null; t = t.parentT) if (ReferenceEquals(t, parent)) return true; return false; }
    // "a/b/c": each part names a direct child, inactive ones included.
    public Transform Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/')) if ((t = t.children.FirstOrDefault(c => c.name == part)) is null) return null;
        return t;
    }
    /// <summary>
    /// Here a root transform always reports sibling index 0, and SetSiblingIndex does nothing on
    /// it. In Unity a root's index is its place among the scene's root objects, and that index can
    /// be changed.
    /// </summary>
    public int GetSiblingIndex() => parentT?.children.IndexOf(this) ?? 0;
    public void SetSiblingIndex(int index) { if (parentT is not { } p) return; p.children.Remove(this); p.children.Insert(Math.Clamp(index, 0, p.children.Count), this); }
}

// Plain rect maths, no layout pass: size = parent rect size * (anchorMax - anchorMin) + sizeDelta; without a RectTransform
// parent the size is sizeDelta. The pivot sits anchoredPosition away from the anchor point inside the parent rect.
public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; } = new(.5f, .5f);
    public Vector2 anchorMax { get; set; } = new(.5f, .5f);
    public Vector2 pivot { get; set; } = new(.5f, .5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new(100, 100);
    float z;
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
    }
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
    }
    Rect ParentRect => parentT is RectTransform p ? p.rect : default;
    public Rect rect
    {
        get
        {
            var p = ParentRect.size; float w = p.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = p.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
            return new Rect(-pivot.x * w, -pivot.y * h, w, h);
        }
    }
    Vector2 AnchorPoint { get { var p = ParentRect; return new(p.x + p.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), p.y + p.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y)); } }
    internal override Vector3 LocalPos
    {
        get { var a = AnchorPoint + anchoredPosition; return new Vector3(a.x, a.y, z); }
        set { anchoredPosition = new Vector2(value.x, value.y) - AnchorPoint; z = value.z; }
    }
    public void GetWorldCorners(Vector3[] corners)
    {
        var r = rect;
        corners[0] = new(r.xMin, r.yMin, 0); corners[1] = new(r.xMin, r.yMax, 0); corners[2] = new(r.xMax, r.yMax, 0); corners[3] = new(r.xMax, r.yMin, 0);
        for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
    }
}

public class Renderer : Component { public bool enabled { get; set; } = true; }
public class Collider : Component { public bool enabled { get; set; } = true; }
public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }
public class Mesh : Object { }
public class Material : Object { }
public class Sprite : Object { } // a blank placeholder
public class Canvas : Behaviour { public static void ForceUpdateCanvases() { } } // no layout pass: rects are computed when read

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public sealed class RequireComponent : Attribute { public readonly Type[] types; public RequireComponent(params Type[] types) { this.types = types; } }
[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

public static class Debug
{
    /// <summary>
    /// Log drops its message in this stub, unlike Unity, which writes it to the console and the log
    /// file. Here only warnings, errors and exceptions reach standard error.
    /// </summary>
    public static void Log(object message) { }
    public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
    public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
}

public static class Time
{
    static double now;
    /// <summary>
    /// time, fixedTime and unscaledTime all read one clock, which only EngineLoop.Step moves, by
    /// fixedDeltaTime per step. deltaTime always equals fixedDeltaTime, and there is no timeScale.
    /// In Unity, deltaTime follows the real frame length and unscaledTime ignores timeScale.
    /// </summary>
    public static float time => (float)now;
    public static float fixedTime => (float)now;
    public static float unscaledTime => (float)now;
    public static float deltaTime => fixedDeltaTime;
    public static float fixedDeltaTime { get; set; } = .02f;
    public static int frameCount { get; private set; }
    internal static void Advance() { now += fixedDeltaTime; frameCount++; }
    internal static void Reset() { now = 0; frameCount = 0; fixedDeltaTime = .02f; }
}

// Not Unity API: the host's part calls this to play the engine's role.
public static class EngineLoop
{
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    static readonly List<(Object target, double due)> pending = new();
    // Exceptions thrown by Awake/Start/Update/OnDestroy etc.: printed and swallowed, as the engine does.
    public static readonly List<Exception> Errors = new();
    public static bool InFrame { get; private set; }

    // Per frame: time += Time.fixedDeltaTime; Start (once) on behaviours not started yet; then FixedUpdate, Update and
    // LateUpdate on every active, enabled MonoBehaviour (ones added during the frame wait for the next); then deferred Destroys.
    public static void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++)
        {
            Time.Advance(); InFrame = true;
            try
            {
                var all = GameObject.live.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
                foreach (var m in all) if (m.isActiveAndEnabled && !m.started) { m.started = true; Send(m, "Start"); }
                // Unity runs FixedUpdate on its own fixed-step clock, zero or more times per
                // rendered frame. Each Step here calls it exactly once per started behaviour,
                // right before Update.
                foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                    foreach (var m in all) if (m.started && m.isActiveAndEnabled) Send(m, message);
            }
            finally
            {
                InFrame = false;
                var due = pending.Where(p => p.due <= Time.time).ToList(); pending.RemoveAll(p => p.due <= Time.time);
                foreach (var (target, _) in due) Object.DestroyImmediate(target);
            }
        }
    }
    // Destroys every object (assets too), sets time to 0, starts a fresh active scene, empties the Addressables
    // registry and sets NetworkServer.active back to true.
    public static void Reset()
    {
        InFrame = false; pending.Clear();
        foreach (var g in GameObject.live.ToArray()) if (!g.destroyed && g.transform.parentT is null) Object.DestroyImmediate(g);
        GameObject.live.Clear(); Time.Reset(); Errors.Clear(); SceneManager.ResetScenes();
        AddressableAssets.Addressables.Reset(); Networking.NetworkServer.active = true;
    }
    internal static void Defer(Object target, double due) => pending.Add((target, due));
    // Finds the message method by name on the type or a base class, any visibility.
    internal static void Send(Object target, string message)
    {
        var type = target.GetType();
        if (!messages.TryGetValue((type, message), out var method))
        {
            for (var t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, message)] = method;
        }
        try { method?.Invoke(target, null); }
        catch (TargetInvocationException e) { Errors.Add(e.InnerException); Debug.LogException(e.InnerException); }
    }
}
