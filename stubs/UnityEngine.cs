// Stand-in for UnityEngine: objects that can be destroyed (Unity's == null), GameObjects with
// components found on themselves, their children and parents, Instantiate's copy, renderers,
// canvases, the clock, the system language and IMGUI's GUILayout. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every GameObject stays in live until it is destroyed, and both FindObjectsOfType and
    /// SceneManager.LoadScene work from that list. Destroyed objects and components keep a flag
    /// that makes them compare equal to null, as in Unity. AddComponent calls Awake at once, so a
    /// component's setup runs before the caller gets it back, while copies made by Instantiate get
    /// no Awake.
    /// </summary>
    public class Object
    {
        private static int nextId;
        private int id = ++nextId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null);
                go.DestroyTree();
            }
            else if (obj is Component component && !(obj is Transform))
            {
                component.destroyed = true;
                component.gameObject.components.Remove(component);
            }
        }

        /// <summary>Copies the object with its children and components, as Unity does: references
        /// inside the copied tree point at the copies.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // Unity adds "(Clone)" to the copy's name and sends Awake to copies that are active;
            // this stub keeps the name and calls no Awake.
            var copies = new Dictionary<Object, Object>();
            GameObject copy = original.CopyTree(copies);
            foreach (Behaviour b in copies.Values.OfType<Behaviour>())
                for (Type t = b.GetType(); t != typeof(Behaviour); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(b) is Object target && copies.TryGetValue(target, out Object mapped))
                            f.SetValue(b, mapped);
            copy.transform.SetParent(parent);
            return copy;
        }

        /// <summary>
        /// Only the object's own activeSelf is checked; Unity also skips objects whose parent is
        /// inactive.
        /// </summary>
        public static T[] FindObjectsOfType<T>() => GameObject.live.Where(go => go.activeSelf).SelectMany(go => go.components.OfType<T>()).ToArray();

        internal Object CloneObject()
        {
            var clone = (Object)MemberwiseClone();
            clone.id = ++nextId;
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>Unity sends Awake to a component as it is added.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(components.OfType<T>());
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectChildren(includeInactive, results);
        }

        private void CollectChildren<T>(bool includeInactive, List<T> results)
        {
            if (!activeSelf && !includeInactive) return;
            results.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.CollectChildren(includeInactive, results);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeSelf)
                    foreach (T found in t.gameObject.components.OfType<T>()) return found;
            return default;
        }

        internal void DestroyTree()
        {
            destroyed = true;
            live.Remove(this);
            foreach (Component c in components) c.destroyed = true;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
        }

        internal GameObject CopyTree(Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copies[this] = copy;
            copies[transform] = copy.transform;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in components.Where(c => !(c is Transform)))
            {
                var clone = (Component)c.CloneObject();
                clone.gameObject = copy;
                copy.components.Add(clone);
                copies[c] = clone;
            }
            foreach (Transform child in transform.children) child.gameObject.CopyTree(copies).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localScale = Vector3.one;
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Renderer : Component
    {
        public bool forceRenderingOff;
    }

    public sealed class Canvas : Behaviour
    {
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }

        /// <summary>Stand-in for the player loop moving the clock on by one frame.</summary>
        public static void Advance(float seconds)
        {
            deltaTime = seconds;
            unscaledTime += seconds;
        }
    }

    public enum SystemLanguage { Chinese, ChineseSimplified, ChineseTraditional, English }

    public static class Application
    {
        public static SystemLanguage systemLanguage
        {
            get
            {
                // Only four of Unity's languages exist here, and every culture that is not Chinese
                // reads as English.
                CultureInfo culture = CultureInfo.CurrentUICulture;
                if (culture.TwoLetterISOLanguageName != "zh") return SystemLanguage.English;
                return culture.Name.Contains("Hant") || culture.Name.EndsWith("TW") || culture.Name.EndsWith("HK")
                    ? SystemLanguage.ChineseTraditional
                    : culture.Name == "zh" ? SystemLanguage.Chinese : SystemLanguage.ChineseSimplified;
            }
        }
    }

    /// <summary>IMGUI keeps what each call drew in Drawn; Click makes the next Toggle with that label
    /// report a change, as a mouse click would.</summary>
    public static class GUILayout
    {
        public static readonly List<string> Drawn = new List<string>();
        private static string pendingClick;

        public static void Click(string label) => pendingClick = label;

        public static void Label(string text) => Drawn.Add(text);

        public static void Space(float pixels) => Drawn.Add("");

        public static bool Toggle(bool value, string text)
        {
            if (pendingClick == text)
            {
                pendingClick = null;
                value = !value;
            }
            Drawn.Add((value ? "[x] " : "[ ] ") + text);
            return value;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
        public int handle;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "", handle = 0 };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>Destroys every object of the scene before, then raises Unity's events for the
        /// new one. The game then builds the new scene's objects.</summary>
        public static void LoadScene(string sceneName)
        {
            // Unity completes LoadScene in the next frame; this stub destroys the old objects and
            // raises the events at once.
            Scene old = active;
            foreach (GameObject go in GameObject.live.Where(go => go.transform.parent == null).ToArray())
                Object.Destroy(go);
            sceneUnloaded?.Invoke(old);
            active = new Scene { name = sceneName, handle = old.handle + 1 };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(old, active);
        }
    }
}
