// Stand-in for UnityEngine.SceneManagement, written for this project: the namespace HudRoot imports.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
