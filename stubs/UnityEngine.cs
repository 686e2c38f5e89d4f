// Stand-in for UnityEngine, the game engine that hosts the plug-in. Not the engine: a tiny object
// model (GameObject, Component, MonoBehaviour) with an engine loop that the host drives itself:
// AddComponent calls Awake, MonoBehaviour.RunFrame calls Update on live behaviours, and
// Object.Destroy calls OnDestroy. Time has a settable skip-ahead so a run can wait instantly.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object value) { return value is object && !value.destroyed; }

        /// <summary>
        /// Destroys a component, or a game object with all its components, at once.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value)
                return;
            // Destruction happens inside this call, OnDestroy included, and the object tests false
            // right away; Unity instead destroys it after the current frame's Update loop.
            if (value is GameObject gameObject)
            {
                foreach (var component in gameObject.Components.ToArray())
                    Destroy(component);
                gameObject.Components.Clear();
            }
            else if (value is Component component)
            {
                component.gameObject.Components.Remove(component);
                if (component is MonoBehaviour behaviour)
                {
                    MonoBehaviour.Live.Remove(behaviour);
                    behaviour.Call("OnDestroy");
                }
            }
            value.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.Live.Add(behaviour);
                behaviour.Call("Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in Components)
                if (component is T match)
                    return match;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        /// <summary>
        /// One engine frame: Update on every behaviour that is still alive, in the order added.
        /// </summary>
        public static void RunFrame()
        {
            // Update reaches every live behaviour because this stub has no enabled state, whereas
            // Unity skips disabled behaviours and inactive game objects.
            foreach (var behaviour in Live.ToArray())
                if (behaviour)
                    behaviour.Call("Update");
        }

        internal void Call(string method)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    found.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double skipped;

        public static double realtimeSinceStartupAsDouble { get { return Clock.Elapsed.TotalSeconds + skipped; } }

        /// <summary>
        /// Moves the clock ahead without waiting.
        /// </summary>
        public static void Skip(double seconds) { skipped += seconds; }
    }

    public static class Mathf
    {
        public static int RoundToInt(float value) { return (int)Math.Round(value, MidpointRounding.ToEven); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
