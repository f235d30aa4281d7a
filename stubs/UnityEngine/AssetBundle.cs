// Stand-in for the Unity engine's AssetBundle. A placeholder bundle is a text file: "Type: name"
// declares a blank Texture2D, Sprite or Material; "GameObject: Root/child/path = Component, ..."
// declares a prefab object by its path (the first part names the prefab) with its components;
// lines starting with # are comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly List<Object> m_Assets = new List<Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using var reader = new StreamReader(stream, leaveOpen: true);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                int colon = line.IndexOf(':');
                if (line.Length == 0 || line.StartsWith("#") || colon < 0)
                    continue;
                string kind = line.Substring(0, colon).Trim();
                string rest = line.Substring(colon + 1).Trim();
                if (kind == nameof(GameObject))
                    bundle.AddPrefabObject(rest);
                else
                    bundle.m_Assets.Add(BlankAsset(kind, rest));
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => m_Assets.OfType<T>().FirstOrDefault(a => a.name == name);

        private static Object BlankAsset(string kind, string name)
        {
            // A kind that names no engine type throws here, while Unity's
            // AssetBundle.LoadFromStream returns null for a bundle it can't read.
            var type = typeof(AssetBundle).Assembly.GetTypes().Single(t => t.Name == kind && typeof(Object).IsAssignableFrom(t));
            var asset = (Object)Activator.CreateInstance(type, true);
            asset.name = name;
            return asset;
        }

        private void AddPrefabObject(string declaration)
        {
            var parts = declaration.Split(" = ");
            var path = parts[0].Split('/');
            var root = m_Assets.OfType<GameObject>().FirstOrDefault(g => g.name == path[0]);
            if (root == null)
            {
                root = new GameObject(path[0], typeof(Transform));
                m_Assets.Add(root);
            }
            var current = root.transform;
            foreach (var part in path.Skip(1))
            {
                var child = current.Find(part);
                if (child == null)
                {
                    child = new GameObject(part, typeof(Transform)).transform;
                    child.m_Parent = current;
                    current.m_Children.Add(child);
                }
                current = child;
            }
            if (parts.Length < 2)
                return;
            foreach (var componentName in parts[1].Split(',').Select(c => c.Trim()))
            {
                var type = typeof(AssetBundle).Assembly.GetTypes().Single(t => t.Name == componentName && typeof(Component).IsAssignableFrom(t));
                var component = current.gameObject.AddComponent(type);
                if (component is Renderer renderer)
                    renderer.sharedMaterial = new Material { name = current.gameObject.name };
                if (component is MeshFilter filter)
                    filter.sharedMesh = new Mesh { name = current.gameObject.name };
            }
        }
    }
}
