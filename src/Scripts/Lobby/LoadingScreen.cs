/*
 * Keeps one persistent loading overlay, hidden on Awake, that any code can show or hide through
 * the static methods.
 */
using UnityEngine;

public class LoadingScreen : MonoBehaviour
{
    static LoadingScreen Instance;

    void Awake()
    {
        if(!Instance) Instance = this;
        else Destroy(this.gameObject);
        DontDestroyOnLoad(this.gameObject);
        Hide();
    }

    public static void Show () {
        Instance.gameObject.SetActive(true);
    }

    public static void Hide () {
        Instance.gameObject.SetActive(false);
    }
}
