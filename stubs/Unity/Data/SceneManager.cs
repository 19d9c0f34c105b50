// Stand-in for UnityEngine.SceneManagement (Unity engine scene management): one active scene, named by the host;
// LoadScene asks the engine loop to clear the world and have the host build the scene again.
using System.Globalization;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly string m_Name;
        readonly int m_BuildIndex;

        internal Scene(string name, int buildIndex)
        {
            m_Name = name;
            m_BuildIndex = buildIndex;
        }

        internal string name
        {
            get { return m_Name ?? ""; }
        }

        public int buildIndex
        {
            get { return m_BuildIndex; }
        }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            return new Scene(EngineLoop.SceneName, 0);
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            Scene active = GetActiveScene();
            // The host knows its scenes by name; the active scene's own index reloads it.
            EngineLoop.RequestSceneLoad(sceneBuildIndex == active.buildIndex
                ? active.name
                : sceneBuildIndex.ToString(CultureInfo.InvariantCulture));
        }
    }
}
