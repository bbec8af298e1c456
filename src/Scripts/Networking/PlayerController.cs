/*
 * Singleton that holds this player's network id, set through static Init and read through
 * NetworkID; both need Awake to have run.
 */
using UnityEngine;

public class PlayerController : MonoBehaviour {

    private static PlayerController Instance;

    private int networkID;

    public static int NetworkID { get { return Instance.networkID; } }

    void Awake() {
        if(!Instance) {
            Instance = this;
        } else {
            Destroy(this.gameObject);
        }
    }

    public static void Init (int id) {
        Instance.networkID = id;
    }
}
