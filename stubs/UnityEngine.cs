// Stand-in for the Unity engine (UnityEngine.dll): objects, components, frames and input, run by hand.
// Engine.PressKey and Engine.RunFrame are stand-in-only: they take the place of Unity's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { None, F9 }

    public enum CursorLockMode { None, Locked, Confined }

    public enum SystemLanguage { English, Japanese, Unknown }

    public class Object
    {
        /// <summary>
        /// Unity delays destruction until after the current frame's updates and also accepts a
        /// GameObject. This stub removes the component and calls OnDestroy at once, and it throws
        /// on anything but a Component. Unity's == null test on a destroyed object is not imitated.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var c = (Component)obj;
            c.gameObject.Components.Remove(c);
            MonoBehaviour.Live.Remove(c as MonoBehaviour);
            c.SendMessage("OnDestroy");
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public readonly Transform transform;

        public GameObject()
        {
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            if (c is MonoBehaviour)
            {
                MonoBehaviour.Live.Add((MonoBehaviour)(object)c);
            }
            c.SendMessage("Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            return Components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        // Unity's messages (Awake, Update, OnDestroy) are methods of any access found by name.
        internal void SendMessage(string message)
        {
            MethodInfo m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null)
            {
                m.Invoke(this, null);
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public int childCount { get { return _children.Count; } }

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        public void SetParent(Transform parent)
        {
            if (_parent != null)
            {
                _parent._children.Remove(this);
            }
            _parent = parent;
            if (parent != null)
            {
                parent._children.Add(this);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _children.ToList().GetEnumerator();
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal readonly List<IEnumerator> Routines = new List<IEnumerator>();

        // As in Unity, the routine runs at once up to its first yield.
        public void StartCoroutine(IEnumerator routine)
        {
            // Unlike Unity's, this returns no Coroutine and treats every yielded value,
            // WaitForSeconds included, as a wait of one frame.
            if (routine.MoveNext())
            {
                Routines.Add(routine);
            }
        }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return Down.Contains(key);
        }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Application
    {
        public static SystemLanguage systemLanguage
        {
            get
            {
                // Only Japanese and English are told apart here, while Unity names many more
                // languages where this stub gives Unknown.
                switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                {
                    case "ja": return SystemLanguage.Japanese;
                    case "en": return SystemLanguage.English;
                    default: return SystemLanguage.Unknown;
                }
            }
        }
    }

    // Stand-in-only: the host program drives frames itself.
    public static class Engine
    {
        private static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        public static void PressKey(KeyCode key)
        {
            Pressed.Add(key);
        }

        // One frame: Update on each live behaviour, then each coroutine that was already running
        // steps once. Returns whether any coroutine is still running.
        public static bool RunFrame()
        {
            Time.unscaledTime += 1f / 60f;
            Input.Down.UnionWith(Pressed);
            Pressed.Clear();
            var running = MonoBehaviour.Live.SelectMany(b => b.Routines.Select(r => new { b, r })).ToList();
            foreach (MonoBehaviour b in MonoBehaviour.Live.ToList())
            {
                b.SendMessage("Update");
            }
            foreach (var step in running)
            {
                if (MonoBehaviour.Live.Contains(step.b) && !step.r.MoveNext())
                {
                    step.b.Routines.Remove(step.r);
                }
            }
            Input.Down.Clear();
            return MonoBehaviour.Live.Any(b => b.Routines.Count > 0);
        }
    }
}
