// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, ScriptableObject): just what the plug-in uses, run by Engine.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int s_NextInstanceID;
        private readonly int m_InstanceID = ++s_NextInstanceID;
        internal bool m_Destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => m_InstanceID;

        /// <summary>
        /// Gives the bare name, while Unity's ToString adds the type in parentheses, as in "Cube
        /// (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name;

        private static bool IsNull(Object o) => o is null || o.m_Destroyed;

        /// <summary>A destroyed object equals null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => m_InstanceID;

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj) => Engine.DestroyAtEndOfFrame(obj);

        public static void DontDestroyOnLoad(Object target) => Engine.KeepOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, (position, rotation));

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>Active objects of the loaded scenes only: no inactive ones, no assets.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.SceneObjects())
            {
                if (!go.activeInHierarchy)
                    continue;
                if (go is T t)
                    found.Add(t);
                found.AddRange(go.m_Components.OfType<T>());
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal SceneData m_Scene;
        private bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object") { }

        /// <summary>A new object lives in the loaded scene.</summary>
        public GameObject(string name) : this(name, typeof(Transform))
        {
            Engine.MoveToScene(this, Engine.LoadedScene);
        }

        /// <summary>An object in no scene: an asset or a copy being made.</summary>
        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.m_GameObject = this;
            m_Components.Add(t);
            transform = t;
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_ActiveSelf = value;
            if (value)
                Engine.AwakeHierarchy(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// No check on the type here: Unity refuses a second Transform and returns null, while this
        /// stub adds it like any other component.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_GameObject = this;
            m_Components.Add(component);
            if (component.NeedsRectTransform && !(transform is RectTransform))
                transform.ReplaceWith(new RectTransform());
            Engine.TryAwake(component);
            return component;
        }

        public T GetComponent<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().FirstOrDefault();

        /// <summary>This object first, then its children, active ones only.</summary>
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
                return;
            found.AddRange(go.m_Components.Where(c => !c.m_Destroyed).OfType<T>());
            foreach (var child in go.transform.m_Children.ToList())
                Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>Active objects only.</summary>
        public static GameObject Find(string name) =>
            Engine.SceneObjects().FirstOrDefault(go => go.name == name && go.activeInHierarchy);

        /// <summary>
        /// Any tag gives a result here, an empty array for a tag never set, while Unity throws for
        /// a tag that is not defined in its tag list.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Engine.SceneObjects().Where(go => go.tag == tag && go.activeInHierarchy).ToArray();
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        public override string name
        {
            get => m_GameObject?.name;
            set => m_GameObject.name = value;
        }

        /// <summary>UI graphics turn their object's transform into a RectTransform.</summary>
        internal virtual bool NeedsRectTransform => false;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>This object first, then its parents.</summary>
        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too, unlike Unity, which by default returns only
            // components on active objects.
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
    }

    /// <summary>Awake, Start and Update are found by name and called by the engine.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_Started;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object, and its name is left unset. Unity also runs Awake and
        /// OnEnable on creation, which this stub skips.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
