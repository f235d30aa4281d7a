// Stand-in for the Unity engine's Transform and RectTransform: the object hierarchy, local and
// world placement.
using System.Collections;
using System.Linq;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value);
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index) => m_Children[index];

        public IEnumerator GetEnumerator() => m_Children.ToList().GetEnumerator();

        /// <summary>Finds a descendant by child names, "a/b/c", inactive ones included.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.m_Children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null)
                    return null;
            }
            return current;
        }

        private Vector3 lossyScale => m_Parent == null ? localScale : Vector3.Scale(m_Parent.lossyScale, localScale);

        public Vector3 position
        {
            get => m_Parent == null ? localPosition : m_Parent.position + m_Parent.rotation * Vector3.Scale(m_Parent.lossyScale, localPosition);
            set => localPosition = m_Parent == null ? value : Vector3.Divide(Quaternion.Inverse(m_Parent.rotation) * (value - m_Parent.position), m_Parent.lossyScale);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? localRotation : m_Parent.rotation * localRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>
        /// Unity's SetParent also keeps the world scale when worldPositionStays is true, and it
        /// refuses a parent that is this transform or lies below it. This stub keeps only position
        /// and rotation, and it takes any parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
            if (p != null)
                Engine.MoveToScene(gameObject, p.gameObject.m_Scene);
            Engine.AwakeHierarchy(gameObject);
        }

        /// <summary>Hands this transform's place in the hierarchy to a new one (a RectTransform).</summary>
        internal void ReplaceWith(Transform replacement)
        {
            replacement.m_GameObject = m_GameObject;
            replacement.localPosition = localPosition;
            replacement.localRotation = localRotation;
            replacement.localScale = localScale;
            replacement.m_Parent = m_Parent;
            if (m_Parent != null)
                m_Parent.m_Children[m_Parent.m_Children.IndexOf(this)] = replacement;
            foreach (var child in m_Children)
                child.m_Parent = replacement;
            replacement.m_Children.AddRange(m_Children);
            m_GameObject.m_Components[m_GameObject.m_Components.IndexOf(this)] = replacement;
            m_GameObject.transform = replacement;
        }
    }

    /// <summary>The transform of an object that carries a UI graphic.</summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }
}
