// Stand-in for UnityEngine.SceneManagement: loading a scene records and prints its name (the scenes are not in this fragment).
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene _active;

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName)
        {
            _active = new Scene { name = sceneName };
            Console.WriteLine("[Scene] " + sceneName);
        }
    }
}
