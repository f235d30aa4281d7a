// Stand-in for the Unity engine's scene manager: loading a scene ends the old scene's objects,
// builds the named scene (the game's content, MainScene.cs) and raises activeSceneChanged.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal SceneData m_Data;

        public string name => m_Data?.Name;
    }

    public static class SceneManager
    {
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => new Scene { m_Data = Engine.LoadedScene };

        public static void LoadScene(string sceneName)
        {
            var oldScene = GetActiveScene();
            Engine.OpenScene(sceneName);
            if (sceneName == MainScene.Name)
                MainScene.Build();
            activeSceneChanged?.Invoke(oldScene, GetActiveScene());
        }

        internal static void ClearListeners() => activeSceneChanged = null;
    }
}
