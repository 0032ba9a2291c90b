// Stand-in for UnityEngine.SceneManagement: loading a scene prints its name (the scenes are not in this fragment).
using System;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => Console.WriteLine("[Scene] " + sceneName);
    }
}
