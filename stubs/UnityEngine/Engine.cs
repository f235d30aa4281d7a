// Stand-in for the Unity engine's player loop: scenes, Awake/Start/Update, end-of-frame Destroy,
// the engine's SynchronizationContext, and copying objects for Instantiate. Engine.Frame and
// Engine.Reset are the host's part (the example and the tests call them).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx.Bootstrap;
using EmployeeTraining;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal sealed class SceneData
    {
        public readonly string Name;
        public SceneData(string name) => Name = name;
    }

    public static class Engine
    {
        private static readonly List<GameObject> s_SceneObjects = new List<GameObject>();
        private static readonly List<Object> s_PendingDestroys = new List<Object>();
        private static readonly FrameContext s_Context = new FrameContext();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly SceneData KeptScene = new SceneData("DontDestroyOnLoad");
        internal static SceneData LoadedScene = new SceneData("Boot");

        /// <summary>Starts the game afresh: every object gone, no plug-in loaded, an empty scene.</summary>
        public static void Reset()
        {
            foreach (var go in s_SceneObjects.ToList())
                DestroyNow(go);
            s_PendingDestroys.Clear();
            s_Context.Clear();
            LoadedScene = new SceneData("Boot");
            SceneManager.ClearListeners();
            Time.time = 0f;
            Input.HeldKeys.Clear();
            Chainloader.PluginInfos.Clear();
            ModdedDisplayManager.Registry.Clear();
            LocalizationSettings.StringDatabase.Tables.Clear();
        }

        /// <summary>
        /// One frame: the continuations posted to the engine's SynchronizationContext, Start and
        /// Update of active behaviours, then the pending Destroys. Exceptions are logged.
        /// </summary>
        public static void Frame()
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(s_Context);
            try
            {
                s_Context.RunPosted();
                foreach (var behaviour in ActiveBehaviours().Where(b => !b.m_Started))
                {
                    behaviour.m_Started = true;
                    // A Start that returns IEnumerator is only called here and its enumerator is
                    // dropped, so its body never runs, while Unity runs such a Start as a
                    // coroutine.
                    SendMessage(behaviour, "Start");
                }
                foreach (var behaviour in ActiveBehaviours().Where(b => b.m_Started))
                    SendMessage(behaviour, "Update");
                foreach (var obj in s_PendingDestroys.ToList())
                    DestroyNow(obj);
                s_PendingDestroys.Clear();
                // Time advances by a fixed 1/60 s per frame here, while Unity's Time.time follows
                // the real frame time.
                Time.time += 1f / 60f;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Runs frames until done() holds or the time (real seconds) runs out.</summary>
        public static bool RunUntil(Func<bool> done, double seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                Frame();
                if (done())
                    return true;
                Thread.Sleep(5);
            } while (DateTime.UtcNow < end);
            return false;
        }

        internal static IEnumerable<GameObject> SceneObjects() => s_SceneObjects.Where(go => !go.m_Destroyed).ToList();

        private static List<MonoBehaviour> ActiveBehaviours() =>
            SceneObjects().Where(go => go.activeInHierarchy)
                .SelectMany(go => go.m_Components.OfType<MonoBehaviour>())
                .Where(b => b.m_Awoken && !b.m_Destroyed).ToList();

        internal static void MoveToScene(GameObject go, SceneData scene)
        {
            if (scene == null || go.m_Scene == scene)
                return;
            if (go.m_Scene == null)
                s_SceneObjects.Add(go);
            go.m_Scene = scene;
            foreach (var child in go.transform.m_Children)
                MoveToScene(child.gameObject, scene);
        }

        internal static void KeepOnLoad(Object target)
        {
            // Any object, child or root, moves to the kept scene here, while Unity's
            // DontDestroyOnLoad works only on root objects and otherwise logs a warning.
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
                MoveToScene(go, KeptScene);
        }

        /// <summary>Ends the loaded scene's objects (not the kept ones) and opens a new scene.</summary>
        internal static SceneData OpenScene(string name)
        {
            foreach (var go in s_SceneObjects.Where(go => go.m_Scene == LoadedScene && go.transform.parent == null).ToList())
                DestroyNow(go);
            LoadedScene = new SceneData(name);
            return LoadedScene;
        }

        internal static void AwakeHierarchy(GameObject go)
        {
            if (go.m_Scene == null || !go.activeInHierarchy)
                return;
            foreach (var component in go.m_Components.ToList())
                TryAwake(component);
            foreach (var child in go.transform.m_Children.ToList())
                AwakeHierarchy(child.gameObject);
        }

        /// <summary>Awake runs once, the first time the object is active in a scene.</summary>
        internal static void TryAwake(Component component)
        {
            if (component is MonoBehaviour behaviour && !behaviour.m_Awoken && component.gameObject.m_Scene != null && component.gameObject.activeInHierarchy)
            {
                behaviour.m_Awoken = true;
                SendMessage(behaviour, "Awake");
            }
        }

        private static void SendMessage(MonoBehaviour behaviour, string message)
        {
            var type = behaviour.GetType();
            if (!s_Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_Messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        internal static void DestroyAtEndOfFrame(Object obj)
        {
            if (obj != null)
                s_PendingDestroys.Add(obj);
        }

        private static void DestroyNow(Object obj)
        {
            // No OnDisable or OnDestroy is sent to the behaviours destroyed here, while Unity
            // sends both.
            if (obj is null || obj.m_Destroyed)
                return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.m_Children.ToList())
                    DestroyNow(child.gameObject);
                foreach (var component in go.m_Components)
                    component.m_Destroyed = true;
                go.transform.m_Parent?.m_Children.Remove(go.transform);
                s_SceneObjects.Remove(go);
            }
            else if (obj is Component component)
            {
                if (component is Transform)
                    return;
                component.gameObject.m_Components.Remove(component);
            }
            obj.m_Destroyed = true;
        }

        /// <summary>The engine's SynchronizationContext: what is posted runs on the next frame.</summary>
        private sealed class FrameContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> m_Posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => m_Posted.Enqueue((d, state));

            /// <summary>
            /// The callback runs at once on whatever thread calls Send, while Unity's context does
            /// so only on the main thread and otherwise queues the callback and waits for it.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => d(state);

            public void Clear() => m_Posted.Clear();

            public void RunPosted()
            {
                for (int n = m_Posted.Count; n > 0 && m_Posted.TryDequeue(out var item); n--)
                {
                    try
                    {
                        item.Item1(item.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Instantiate: copies a whole GameObject hierarchy (or an asset). Each component's fields are
    /// copied; references into the copied hierarchy point to the copies; lists, arrays and plain
    /// objects are copied, not shared; [NonSerialized] fields keep their fresh values.
    /// </summary>
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, (Vector3, Quaternion)? place)
        {
            var sourceObject = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceObject == null)
            {
                var asset = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, asset, typeof(Object), new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
                asset.name = original.name + "(Clone)";
                return asset;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyObjects(sourceObject, map);
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component component && !(component is Transform))
                    CopyFields(component, pair.Value, typeof(Component), map);
            }
            copy.name = sourceObject.name + "(Clone)";
            if (parent != null)
                copy.transform.SetParent(parent, false);
            if (place.HasValue)
            {
                copy.transform.position = place.Value.Item1;
                copy.transform.rotation = place.Value.Item2;
            }
            Engine.MoveToScene(copy, parent != null ? parent.gameObject.m_Scene : Engine.LoadedScene);
            Engine.AwakeHierarchy(copy);
            return original is Component ? (Object)map[original] : copy;
        }

        private static GameObject CopyObjects(GameObject original, Dictionary<object, object> map)
        {
            var copy = new GameObject(original.name, original.transform.GetType());
            copy.SetActive(original.activeSelf);
            copy.layer = original.layer;
            copy.tag = original.tag;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            // Only the size and anchored position of a RectTransform are copied here, while
            // Unity's Instantiate also copies anchors and pivot.
            if (original.transform is RectTransform rect)
            {
                ((RectTransform)copy.transform).sizeDelta = rect.sizeDelta;
                ((RectTransform)copy.transform).anchoredPosition = rect.anchoredPosition;
            }
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (var component in original.m_Components.Where(c => !(c is Transform) && !c.m_Destroyed))
            {
                var componentCopy = (Component)Activator.CreateInstance(component.GetType(), true);
                componentCopy.m_GameObject = copy;
                copy.m_Components.Add(componentCopy);
                map[component] = componentCopy;
            }
            foreach (var child in original.transform.m_Children)
            {
                var childCopy = CopyObjects(child.gameObject, map);
                childCopy.transform.m_Parent = copy.transform;
                copy.transform.m_Children.Add(childCopy.transform);
            }
            return copy;
        }

        /// <summary>Copies the fields declared below <paramref name="stopAt"/>.</summary>
        private static void CopyFields(object source, object target, Type stopAt, Dictionary<object, object> map)
        {
            for (var t = source.GetType(); t != null && t != stopAt; t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields and dictionaries are copied too, while Unity's Instantiate
                    // copies only public or [SerializeField] fields of types it serializes, so
                    // there private fields and dictionaries keep their fresh values.
                    if (!field.IsNotSerialized)
                        field.SetValue(target, CopyValue(field.GetValue(source), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null)
                return null;
            // Through the map, a plain object that two fields share stays shared in the copy,
            // while Unity's serializer gives each field its own copy of such an object.
            if (map.TryGetValue(value, out var mapped))
                return mapped;
            var type = value.GetType();
            if (value is Object || type.IsValueType || value is string || value is Delegate || value is Type)
                return value;
            if (value is Array array)
            {
                var arrayCopy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = arrayCopy;
                for (int i = 0; i < array.Length; i++)
                    arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                return arrayCopy;
            }
            if (value is IList list)
            {
                var listCopy = (IList)Activator.CreateInstance(type);
                map[value] = listCopy;
                foreach (var item in list)
                    listCopy.Add(CopyValue(item, map));
                return listCopy;
            }
            if (value is IDictionary dictionary)
            {
                var dictionaryCopy = (IDictionary)Activator.CreateInstance(type);
                map[value] = dictionaryCopy;
                foreach (DictionaryEntry entry in dictionary)
                    dictionaryCopy[CopyValue(entry.Key, map)] = CopyValue(entry.Value, map);
                return dictionaryCopy;
            }
            if (type.Assembly == typeof(object).Assembly)
                return value;
            var plainCopy = RuntimeHelpers.GetUninitializedObject(type);
            map[value] = plainCopy;
            CopyFields(value, plainCopy, typeof(object), map);
            return plainCopy;
        }
    }
}
