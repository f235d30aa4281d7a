// Stand-in for the Unity engine's rendering, physics, UI, input, time, layers, logging and
// built-in resources: blank assets and plain state, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class Sprite : Object
    {
    }

    public class Font : Object
    {
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }

        internal Material()
        {
        }

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
        }
    }

    /// <summary>A blank, readable mesh.</summary>
    public class Mesh : Object
    {
        public int vertexCount => 0;
        public bool isReadable => true;
        public Bounds bounds => default;
        public int[] triangles => Array.Empty<int>();
    }

    public class Renderer : Component
    {
        private Material m_Material;
        [NonSerialized] private bool m_OwnMaterial;

        /// <summary>The first read gives this renderer its own copy of its shared material.</summary>
        public Material material
        {
            get
            {
                if (!m_OwnMaterial && m_Material != null)
                    m_Material = new Material(m_Material) { name = m_Material.name + " (Instance)" };
                m_OwnMaterial = true;
                return m_Material;
            }
            set => m_Material = value;
        }

        public Material sharedMaterial
        {
            get => m_Material;
            set => m_Material = value;
        }

        public Material[] sharedMaterials => new[] { m_Material };
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }

    public enum TextAnchor
    {
        MiddleCenter
    }

    public enum KeyCode
    {
        None = 0,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    /// <summary>The keys held down; the host's part presses and releases them.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => HeldKeys.Contains(key);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class LayerMask
    {
        private static readonly string[] s_Layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Interactable", "Box Interaction"
        };

        /// <summary>-1 for an unknown name.</summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_Layers, layerName);
    }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Each call makes a new blank object named after the path, for any path. Unity hands
            // back the same built-in asset each time and reports an error for an unknown path.
            var resource = (T)Activator.CreateInstance(typeof(T), true);
            resource.name = path;
            return resource;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to standard output with a prefix, while Unity sends the message, with a stack
        /// trace, to its own log and console.
        /// </summary>
        public static void Log(object message) => Console.WriteLine($"[Unity Log] {message}");
        public static void LogWarning(object message) => Console.WriteLine($"[Unity Warning] {message}");
        public static void LogError(object message) => Console.WriteLine($"[Unity Error] {message}");
        public static void LogException(Exception exception) => Console.WriteLine($"[Unity Exception] {exception}");
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;

        internal override bool NeedsRectTransform => true;
    }

    public class Image : Graphic
    {
    }

    public class Text : Graphic
    {
        public Font font { get; set; }
        /// <summary>
        /// Starts at 0 here, while a new Unity Text starts at a font size of 14.
        /// </summary>
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public string text { get; set; }
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }
}
