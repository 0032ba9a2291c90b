/*
 * Switches scenes by passing the enum member's name to SceneManager.LoadScene in its default
 * single mode, so each member must be spelled exactly like a scene in the build.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// シーン遷移をまとめる。Share シーンに置き、OdinSingletonMonoBehaviour&lt;Co_SceneManager&gt;.Instance から使う。
/// SceneName の名前は Build Settings のシーン名と同じにする。
/// </summary>
public sealed class Co_SceneManager : OdinSingletonMonoBehaviour<Co_SceneManager>
{
    public enum SceneName
    {
        VTuberModelCreate,
        VTuberStreamingRuntime,
    }

    public void ChangeScene(SceneName scene)
    {
        Debug.Log($"[SceneManager] {scene} へ遷移します。");
        SceneManager.LoadScene(scene.ToString());
    }
}
