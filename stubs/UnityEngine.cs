// Stand-in for Unity's UnityEngine: not the engine, only the object model and clock that the mod,
// its plug-in class and the example call.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }

    public class Component : Object
    {
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform
    {
        public Vector3 position;
    }

    public struct Vector3
    {
        public static Vector3 zero
        {
            get { return new Vector3(); }
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public Transform transform { get; } = new Transform();

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in _components)
            {
                if (component is T found) return found;
            }
            return null;
        }

        /// <summary>As Unity does: the new component's Awake runs before AddComponent returns.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            _components.Add(component);
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null) awake.Invoke(component, null);
            return component;
        }
    }

    /// <summary>The game clock: the host advances it.</summary>
    public static class Time
    {
        public static float time { get; set; }
    }
}
