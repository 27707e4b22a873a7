// Stand-in for the Unity engine, which can't run here: objects, components and the frame loop that
// Hearthveil and its host use, doing the plain work that Unity does for them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;

    public virtual string name { get; set; }

    /// <summary>
    /// Only this conversion sees destruction: unlike in Unity, which overloads ==, a destroyed
    /// object still compares unequal to null here.
    /// </summary>
    public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

    /// <summary>
    /// Unity defers Destroy to the end of the frame; here the object goes at once, so checks made
    /// right after the call already see it gone.
    /// </summary>
    public static void Destroy(Object obj) => DestroyImmediate(obj);

    public static void DestroyImmediate(Object obj)
    {
        if (!obj) return;
        obj.destroyed = true;
        if (obj is GameObject gameObject)
        {
            gameObject.transform.SetParent(null, true);
            gameObject.transform.destroyed = true;
            foreach (var child in gameObject.transform.children.ToArray()) DestroyImmediate(child.gameObject);
            foreach (var component in gameObject.components.ToArray()) DestroyImmediate(component);
        }
        else if (obj is Component component)
        {
            component.gameObject.components.Remove(component);
            if (component.awoken) Engine.Send(component, "OnDestroy");
        }
    }

    // There are no scene loads here, so every object already survives them.
    public static void DontDestroyOnLoad(Object target) { }

    public static GameObject Instantiate(GameObject original, Transform parent = null, bool instantiateInWorldSpace = false)
    {
        var copy = Copy(original);
        copy.name = original.name + "(Clone)";
        copy.transform.SetParent(parent, instantiateInWorldSpace);
        return copy;
    }

    private static GameObject Copy(GameObject original)
    {
        // The copy stays inactive until it is whole, so nothing in it wakes half-built.
        var copy = new GameObject(original.name) { layer = original.layer, activeSelf = false };
        copy.transform.localPosition = original.transform.localPosition;
        foreach (var component in original.components)
        {
            // A shallow copy: unlike Unity's Instantiate, every field is copied, lists and arrays
            // are shared with the original, and references into the original's hierarchy are not
            // redirected to the copy.
            var clone = (Component)component.MemberwiseClone();
            clone.gameObject = copy;
            clone.awoken = false;
            copy.components.Add(clone);
        }
        foreach (var child in original.transform.children) Copy(child.gameObject).transform.SetParent(copy.transform, false);
        copy.activeSelf = original.activeSelf;
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    public int layer;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        // The Transform is kept outside the component list, so GetComponent<Transform>() finds
        // nothing here, unlike in Unity.
        transform = new Transform { gameObject = this };
        foreach (var type in components) AddComponent(type);
    }

    public Transform transform { get; }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        activeSelf = value;
        Engine.Wake(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        var component = (Component)Activator.CreateInstance(componentType, true);
        component.gameObject = this;
        components.Add(component);
        Engine.Wake(this);
        return component;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        (includeInactive || activeInHierarchy ? components.OfType<T>() : [])
        .Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
}

public class Component : Object
{
    internal bool awoken;
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
}

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Vector3 localPosition;

    public Transform parent { get; private set; }

    public Vector3 position
    {
        // Positions only add up along the parents; Unity also applies their rotation and scale.
        get => parent ? parent.position + localPosition : localPosition;
        set => localPosition = parent ? value - parent.position : value;
    }

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        var world = position;
        parent?.children.Remove(this);
        parent = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays) position = world;
        Engine.Wake(gameObject);
    }

    /// <summary>
    /// Only a direct child's exact name matches; Unity's Find also takes a path such as "a/b".
    /// </summary>
    public Transform Find(string n) => children.Find(child => child.gameObject.name == n);
}

public class Behaviour : Component
{
    public bool enabled = true;
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public void InvokeRepeating(string methodName, float time, float repeatRate) =>
        Engine.Repeating.Add(new Engine.Repeat(this, methodName, Time.time + time, repeatRate));
}

public static class Time
{
    private const float FrameLength = 0.02f;

    public static float time { get; private set; }

    /// <summary>
    /// The host's one stand-in call: runs the frames that fill the given seconds. Each frame first
    /// starts the behaviours that woke since the last one, then runs the invokes that fall due.
    /// </summary>
    public static void Advance(float seconds)
    {
        for (var frame = 0; frame < Math.Round(seconds / FrameLength); frame++)
        {
            foreach (var behaviour in Engine.Starting.ToArray())
            {
                if (behaviour && !behaviour.isActiveAndEnabled) continue;
                Engine.Starting.Remove(behaviour);
                if (behaviour) Engine.Send(behaviour, "Start");
            }
            time += FrameLength;
            foreach (var repeat in Engine.Repeating.ToArray())
            {
                if (!repeat.Target) Engine.Repeating.Remove(repeat);
                else if (repeat.Next <= time + FrameLength / 2)
                {
                    repeat.Next += repeat.Rate;
                    Engine.Send(repeat.Target, repeat.Method);
                }
            }
        }
    }
}

internal static class Engine
{
    internal sealed class Repeat(MonoBehaviour target, string method, float next, float rate)
    {
        public MonoBehaviour Target = target;
        public string Method = method;
        public float Next = next, Rate = rate;
    }

    internal static readonly List<MonoBehaviour> Starting = new();
    internal static readonly List<Repeat> Repeating = new();

    /// <summary>Awakes every component of an object active in the hierarchy, and of its children.</summary>
    internal static void Wake(GameObject gameObject)
    {
        if (!gameObject || !gameObject.activeInHierarchy) return;
        foreach (var component in gameObject.components.ToArray())
        {
            if (component.awoken) continue;
            component.awoken = true;
            Send(component, "Awake");
            if (component is MonoBehaviour behaviour) Starting.Add(behaviour);
        }
        foreach (var child in gameObject.transform.children.ToArray()) Wake(child.gameObject);
    }

    /// <summary>Calls a message method such as Awake by its name, as Unity does, whatever its access.</summary>
    internal static void Send(Component component, string message)
    {
        for (var type = component.GetType(); type != null; type = type.BaseType)
        {
            var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            if (method == null) continue;
            method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
            return;
        }
    }
}
