// Stand-in for the MyBox library's Singleton: Instance is the live instance of T in the scene.
using UnityEngine;

namespace MyBox
{
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T s_Instance;

        public static T Instance
        {
            get
            {
                if (!s_Instance)
                    s_Instance = FindObjectOfType<T>();
                return s_Instance;
            }
        }

        /// <summary>The newest instance to wake is the one Instance gives.</summary>
        protected virtual void Awake() => s_Instance = this as T;
    }
}
