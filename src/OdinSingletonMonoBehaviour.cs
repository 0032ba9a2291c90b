/*
 * Keeps one static instance per derived type T. Awake registers the first component, marks its
 * GameObject to survive scene loads, and destroys the whole GameObject of any later duplicate.
 * Instance falls back to a scene search when Awake has not run yet.
 */
using UnityEngine;

/// <summary>
/// シーンに 1 つだけ置くコンポーネントの基底。Instance は Awake で登録したもの（まだなら探して見つけたもの）。
/// </summary>
public abstract class OdinSingletonMonoBehaviour<T> : MonoBehaviour where T : OdinSingletonMonoBehaviour<T>
{
    private static T _instance;

    public static T Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindFirstObjectByType<T>();
            }
            return _instance;
        }
    }

    protected virtual void Awake()
    {
        if (_instance != null && _instance != this)
        {
            Debug.LogWarning($"[Singleton] {typeof(T).Name} が複数あります。後から来たものを破棄します。");
            Destroy(gameObject);
            return;
        }
        _instance = (T)this;
        DontDestroyOnLoad(gameObject);
    }
}
