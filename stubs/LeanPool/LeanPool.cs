// Stand-in for the Lean.Pool library: spawning instantiates the prefab under the parent.
using UnityEngine;

namespace Lean.Pool
{
    public static class LeanPool
    {
        public static T Spawn<T>(T prefab, Transform parent) where T : Component => Object.Instantiate(prefab, parent);
    }
}
