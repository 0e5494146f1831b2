// Stand-in for the engine's scene utilities: the asset path of a scene in the build list.
namespace UnityEngine.SceneManagement
{
    public static partial class SceneUtility
    {
        public static string GetScenePathByBuildIndex(int buildIndex) => SceneManager.ScenePath(buildIndex);
    }

    public static partial class SceneManager
    {
        // The same path form as Scene.path; "" past the build list, as the engine answers.
        internal static string ScenePath(int buildIndex) =>
            buildIndex >= 0 && buildIndex < buildScenes.Count ? "Assets/Scenes/" + buildScenes[buildIndex].name + ".unity" : "";
    }
}
