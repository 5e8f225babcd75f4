// Stand-in for the Unity engine: the active scene (set by EngineHost.LoadScene) and the
// UnityEngine.EventSystems namespace the mod imports; only the members the mod calls.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        internal static Scene Active = new Scene { name = "", buildIndex = -1 };
        public static Scene GetActiveScene() => Active;
    }
}

namespace UnityEngine.EventSystems
{
    // Present so `using UnityEngine.EventSystems;` resolves; the mod calls no member of it.
    public class EventSystem : MonoBehaviour { }
}
