// Stand-in for the engine's Time, Input, Screen, Application, Camera, scenes and Resources: plain code so the game's scripts run here.
using System;
using System.IO;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public enum KeyCode { None, A, S, Escape }

    public static class Input
    {
        internal static readonly bool[] s_buttons = new bool[3], s_lastButtons = new bool[3];
        internal static KeyCode s_key, s_lastKey;
        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }
        public static bool GetMouseButton(int button) => s_buttons[button];
        public static bool GetMouseButtonDown(int button) => s_buttons[button] && !s_lastButtons[button];
        public static bool GetMouseButtonUp(int button) => !s_buttons[button] && s_lastButtons[button];
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && s_key == key && s_lastKey != key;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; }
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "JadeGame");
        public static string dataPath { get; set; } = Path.Combine(Path.GetTempPath(), "JadeGame", "Assets");
    }

    public class Camera : Behaviour
    {
        public bool orthographic = true;
        public float orthographicSize = 5f;
        public float nearClipPlane = 0.3f;

        public static Camera main
        {
            get
            {
                // Any enabled camera qualifies here, while Unity's Camera.main returns only a
                // camera tagged MainCamera.
                foreach (var c in StandIn.Live<Camera>())
                    if (c.enabled) return c;
                return null;
            }
        }

        public float aspect => (float)Screen.width / Screen.height;

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3(
                c.x + (p.x / Screen.width - 0.5f) * 2f * orthographicSize * aspect,
                c.y + (p.y / Screen.height - 0.5f) * 2f * orthographicSize,
                c.z + p.z);
        }

        /// <summary>
        /// This is always an orthographic mapping around the camera's position, ignoring its
        /// rotation and the orthographic flag, unlike Unity.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3(
                ((p.x - c.x) / (2f * orthographicSize * aspect) + 0.5f) * Screen.width,
                ((p.y - c.y) / (2f * orthographicSize) + 0.5f) * Screen.height,
                p.z - c.z);
        }
    }

    public static class Resources
    {
        /// <summary>The folder Load reads: "Resources" beside the running program unless the host sets another.</summary>
        public static string folder = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            // Only AudioClip loads in this stub, and any other type gives null where Unity would
            // load the asset.
            if (typeof(T) != typeof(AudioClip)) return null;
            string dir = Path.GetDirectoryName(Path.Combine(folder, path));
            if (!Directory.Exists(dir)) return null;
            foreach (var file in Directory.GetFiles(dir, Path.GetFileName(path) + ".*"))
                return new AudioClip { name = Path.GetFileName(path) } as T;
            return null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return StandIn.s_objects.FindAll(o => o is T && !o._destroyed).ConvertAll(o => (T)o).ToArray();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        internal static string s_active = "";
        internal static string s_pending;
        public static void LoadScene(string sceneName) => s_pending = sceneName;
        public static Scene GetActiveScene() => new Scene { name = s_active };
    }
}
