// Stand-in for the Unity engine: EngineHost is not Unity API; it is how the example host drives
// the stand-in engine (scene loads, frames with held keys, GUI capture, screen, ground plane).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        static HashSet<KeyCode> s_LastHeld = new HashSet<KeyCode>();

        public static List<string> GuiLabels { get; } = new List<string>();
        public static float? GroundHeight { get; set; }

        public static void LoadScene(string name, int buildIndex)
        {
            foreach (var go in Engine.Live.ToArray())
                if (go.transform.parent == null) Object.Destroy(go);
            SceneManager.Active = new Scene { name = name, buildIndex = buildIndex };
        }

        public static void Frame(float deltaTime, IEnumerable<KeyCode> held)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // Unlike Unity, where realtimeSinceStartup follows the real clock whatever the frames
            // do, it grows here only by the frame time the caller passes.
            Time.realtimeSinceStartup += deltaTime;

            var now = new HashSet<KeyCode>(held ?? Array.Empty<KeyCode>());
            Input.Down = new HashSet<KeyCode>(now); Input.Down.ExceptWith(s_LastHeld);
            Input.Up = new HashSet<KeyCode>(s_LastHeld); Input.Up.ExceptWith(now);
            Input.Held = now;
            s_LastHeld = now;

            foreach (var mb in Engine.PendingStart.ToArray())
            {
                if (mb.m_Destroyed) { Engine.PendingStart.Remove(mb); continue; }
                if (!mb.m_Awoken || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                Engine.PendingStart.Remove(mb);
                mb.m_Started = true;
                Engine.Send(mb, "Start");
            }

            foreach (var go in Engine.Live.ToArray())
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Started && !mb.m_Destroyed && mb.enabled && go.activeInHierarchy
                        && Engine.Message(mb.GetType(), "Update") != null)
                        Engine.Send(mb, "Update");
        }

        public static void BeginGUI() => GuiLabels.Clear();

        public static void SetScreen(int width, int height) { Screen.width = width; Screen.height = height; }
    }
}
