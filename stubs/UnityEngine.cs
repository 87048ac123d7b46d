// Stand-in for UnityEngine: objects, transforms, math, and a physics over the bounds of active colliders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Numerics = System.Numerics;

namespace UnityEngine;

public class Object
{
    internal static readonly List<Object> s_pending = [];
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private bool m_destroyed;

    public virtual string name { get; set; }
    public static implicit operator bool(Object obj) => (object)obj != null && !obj.m_destroyed;
    public static void Destroy(Object obj) => s_pending.Add(obj);

    /// <summary>
    /// worldPositionStays is ignored; the copy keeps the original's local position under the
    /// parent.
    /// </summary>
    public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) =>
        Wake(Copy(original, parent, original.name + "(Clone)"));

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        GameObject copy = Copy(original, null, original.name + "(Clone)");
        (copy.transform.localPosition, copy.transform.localRotation) = (position, rotation);
        return Wake(copy);
    }

    public static void DestroyImmediate(Object obj)
    {
        if (obj is GameObject gameObject && obj)
        {
            gameObject.transform.SetParent(null, false);
            foreach (Component component in gameObject.transform.GetComponentsInChildren<Component>(true))
            {
                component.gameObject.m_destroyed = true;
                GameObject.s_all.Remove(component.gameObject);
                DestroyImmediate(component);
            }
        }
        else if (obj is Component component && obj)
        {
            component.m_destroyed = true;
            component.gameObject.m_components.Remove(component);
            Call(component, "OnDestroy");
        }
    }

    internal static void EndFrame()
    {
        s_pending.ToList().ForEach(DestroyImmediate);
        s_pending.Clear();
    }

    internal static void Call(Object target, string message) => target.GetType().GetMethod(message, Members)?.Invoke(target, null);

    private static GameObject Copy(GameObject original, Transform parent, string name)
    {
        GameObject copy = new GameObject(name) { layer = original.layer, activeSelf = original.activeSelf };
        Transform from = original.transform;
        copy.transform.SetParent(parent, false);
        (copy.transform.localPosition, copy.transform.localRotation, copy.transform.localScale) = (from.localPosition, from.localRotation, from.localScale);
        // The transform comes first.
        copy.m_components.AddRange(original.m_components.Skip(1).Select(CopyFields).Cast<Component>());
        copy.m_components.ForEach(component => component.gameObject = copy);
        foreach (Transform child in from)
        {
            Copy(child.gameObject, copy.transform, child.name);
        }
        return copy;
    }

    // The game's serializable data is copied deeply; references to objects stay.
    private static object DeepCopy(object value)
    {
        if (value is IList list)
        {
            IList copy = list is Array array ? (IList)array.Clone() : (IList)Activator.CreateInstance(list.GetType(), list);
            for (int i = 0; i < copy.Count; i++)
            {
                copy[i] = DeepCopy(list[i]);
            }
            return copy;
        }
        // Unity instead points references to objects inside the copied hierarchy at the copies;
        // here they keep pointing at the original's.
        bool shared = value is null or Object or string || value.GetType().IsValueType || !value.GetType().IsDefined(typeof(SerializableAttribute), false);
        return shared ? value : CopyFields(value);
    }

    private static object CopyFields(object value)
    {
        object copy = typeof(object).GetMethod("MemberwiseClone", Members).Invoke(value, null);
        // All fields are copied, private unserialized ones too; Unity copies only serialized
        // fields and leaves the others as a new instance sets them.
        Array.ForEach(value.GetType().GetFields(Members), field => field.SetValue(copy, DeepCopy(field.GetValue(value))));
        return copy;
    }

    private static GameObject Wake(GameObject obj)
    {
        // Only Awake is sent; OnEnable and Start, which Unity calls next, never run.
        Array.ForEach(obj.transform.GetComponentsInChildren<Component>(false), component => Call(component, "Awake"));
        return obj;
    }
}

public class GameObject : Object
{
    internal static readonly List<GameObject> s_all = [];
    internal readonly List<Component> m_components = [];

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        m_components.Add(transform);
        s_all.Add(this);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
    public static GameObject Find(string name) => s_all.Find(obj => obj.name == name && obj.activeInHierarchy);
    public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        Component component = (Component)Activator.CreateInstance(componentType);
        component.gameObject = this;
        m_components.Add(component);
        if (activeInHierarchy)
        {
            Call(component, "Awake");
        }
        return component;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive) => !includeInactive && !gameObject.activeInHierarchy ? [] : gameObject.m_components
        .OfType<T>().Concat(transform.Cast<Transform>().SelectMany(child => child.GetComponentsInChildren<T>(includeInactive))).ToArray();
}

public class Transform : Component, IEnumerable
{
    private readonly List<Transform> m_children = [];

    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;
    public Vector3 localEulerAngles { set => localRotation = Quaternion.Euler(value); }
    public Quaternion rotation => parent ? parent.rotation * localRotation : localRotation;
    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 position => localToWorldMatrix.MultiplyPoint3x4(default);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Matrix4x4 localToWorldMatrix => parent
        ? parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale)
        : Matrix4x4.TRS(localPosition, localRotation, localScale);

    /// <summary>
    /// Direct children only; Unity's Find also takes paths such as a/b.
    /// </summary>
    public Transform Find(string name) => m_children.Find(child => child.name == name);
    public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

    /// <summary>
    /// worldPositionStays is ignored, so local values stay and the world pose may change; Unity
    /// keeps the world pose when it is true.
    /// </summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        this.parent?.m_children.Remove(this);
        this.parent = parent;
        parent?.m_children.Add(this);
    }
}

public class MonoBehaviour : Component
{
}

public class Renderer : Component
{
}

public class Rigidbody : Component
{
}

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Mesh : Object
{
    public Bounds bounds;
}

public class Sprite : Object
{
}

/// <summary>
/// Equality is the record's exact compare; Unity's == also treats vectors closer than about 1e-5 as
/// equal.
/// </summary>
public record struct Vector3(float x, float y, float z)
{
    public static Vector3 zero => default;
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => -up;
    public static Vector3 forward => new(0f, 0f, 1f);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => (float)Math.Sqrt(sqrMagnitude);
    /// <summary>
    /// A zero vector gives NaN; Unity returns zero for a near-zero magnitude.
    /// </summary>
    public Vector3 normalized => this * (1f / magnitude);
    public static Vector3 operator +(Vector3 a, Vector3 b) => Numerics.Vector3.Add(a, b);
    public static Vector3 operator -(Vector3 a, Vector3 b) => a + -b;
    public static Vector3 operator -(Vector3 a) => a * -1f;
    public static Vector3 operator *(Vector3 a, float d) => Numerics.Vector3.Multiply(a, d);
    public static Vector3 Scale(Vector3 a, Vector3 b) => Numerics.Vector3.Multiply(a, b);
    public static implicit operator Numerics.Vector3(Vector3 v) => new Numerics.Vector3(v.x, v.y, v.z);
    public static implicit operator Vector3(Numerics.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Quaternion
{
    internal Numerics.Quaternion m_q;

    public static Quaternion identity => new() { m_q = Numerics.Quaternion.Identity };
    public static Quaternion operator *(Quaternion a, Quaternion b) => new() { m_q = a.m_q * b.m_q };
    public static Vector3 operator *(Quaternion rotation, Vector3 point) => Numerics.Vector3.Transform(point, rotation.m_q);

    // Roll, pitch, then yaw: Unity's Z, X, then Y.
    public static Quaternion Euler(Vector3 euler) =>
        new() { m_q = Numerics.Quaternion.CreateFromYawPitchRoll(euler.y * Rad, euler.x * Rad, euler.z * Rad) };

    private const float Rad = (float)Math.PI / 180f;
}

public struct Matrix4x4
{
    private Numerics.Matrix4x4 m_m;

    // System.Numerics applies the left matrix first, Unity the right one.
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new() { m_m = b.m_m * a.m_m };
    public Vector3 MultiplyPoint3x4(Vector3 point) => Numerics.Vector3.Transform(point, m_m);

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
        new() { m_m = Numerics.Matrix4x4.CreateScale(s) * Numerics.Matrix4x4.CreateFromQuaternion(q.m_q) * Numerics.Matrix4x4.CreateTranslation(pos) };

    public Matrix4x4 inverse => new() { m_m = Numerics.Matrix4x4.Invert(m_m, out Numerics.Matrix4x4 result) ? result : default };
}

public struct Bounds
{
    public Vector3 center;
    public Vector3 extents;

    public Bounds(Vector3 center, Vector3 size) => (this.center, extents) = (center, size * 0.5f);

    public Vector3 size => extents * 2f;
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;

    public bool Intersects(Bounds other) =>
        Numerics.Vector3.Max(Numerics.Vector3.Abs(center - other.center) - (Numerics.Vector3)(extents + other.extents), default) == default;

    public void Encapsulate(Vector3 point)
    {
        Vector3 low = Numerics.Vector3.Min(min, point);
        extents = (Numerics.Vector3.Max(max, point) - (Numerics.Vector3)low) * 0.5f;
        center = low + extents;
    }
}

public static class Mathf
{
    public static float Max(float a, float b) => Math.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
}

public abstract class Collider : Component
{
    public Vector3 center;

    /// <summary>
    /// An axis-aligned box that ignores the transform's rotation and scale; Unity's bounds enclose
    /// the rotated, scaled collider.
    /// </summary>
    public Bounds bounds => new Bounds(transform.position + center, Size);
    protected abstract Vector3 Size { get; }
}

public class BoxCollider : Collider
{
    public Vector3 size = Vector3.one;

    protected override Vector3 Size => size;
}

// Upright, along the y axis.
public class CapsuleCollider : Collider
{
    public float radius = 0.5f;
    public float height = 2f;

    protected override Vector3 Size => new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f);
}

public struct RaycastHit
{
    public Vector3 point;
}

public static class LayerMask
{
    private static readonly string[] Names =
        { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "character", "character_net", "character_noenv" };

    public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    /// <summary>
    /// Bits are summed, not ORed: GetMask("terrain", "terrain") gives 16 + 16 = 32, the "vehicle"
    /// bit; an unknown name adds 1 &lt;&lt; -1, the sign bit, where Unity skips it.
    /// </summary>
    public static int GetMask(params string[] layerNames) => layerNames.Sum(layerName => 1 << NameToLayer(layerName));
}

public static class Physics
{
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Raycast(start, end - start, out _, (end - start).magnitude, layerMask);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
    {
        Vector3 dir = direction.normalized;
        float nearest = float.MaxValue;
        foreach (Bounds box in Colliders(layerMask))
        {
            Numerics.Vector3 t1 = (box.min - origin) / (Numerics.Vector3)dir;
            Numerics.Vector3 t2 = (box.max - origin) / (Numerics.Vector3)dir;
            Numerics.Vector3 near = Numerics.Vector3.Min(t1, t2);
            Numerics.Vector3 far = Numerics.Vector3.Max(t1, t2);
            float enter = Math.Max(near.X, Math.Max(near.Y, near.Z));
            if (enter >= 0f && enter <= Math.Min(far.X, Math.Min(far.Y, far.Z)) && enter <= maxDistance && enter < nearest)
            {
                nearest = enter;
            }
        }
        hitInfo = new RaycastHit { point = origin + dir * nearest };
        return nearest < float.MaxValue;
    }

    public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask)
    {
        // A capsule is taken as the box around its segment grown by radius, so corners hit that
        // Unity's rounded capsule would miss.
        Bounds capsule = new Bounds(start, Vector3.zero);
        capsule.Encapsulate(end);
        capsule.extents += Vector3.one * radius;
        return Colliders(layerMask).Any(capsule.Intersects);
    }

    private static IEnumerable<Bounds> Colliders(int layerMask) => GameObject.s_all
        .Where(obj => obj.activeInHierarchy && (layerMask & 1 << obj.layer) != 0)
        .SelectMany(obj => obj.m_components.OfType<Collider>().Select(collider => collider.bounds));
}
