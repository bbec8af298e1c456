using UnityEngine;

/// <summary>
/// Base class for objects whose state comes from the network.
/// </summary>
public class NetworkObject : MonoBehaviour
{
    //Deklarera gameobjektets ID till NetworkID
    public int ID;

    //Ska bestämma om objektets egna position
    public void SetPosition(Vector3 position) {
        // Sets the position directly, with no smoothing.
        transform.position = position;
    }
}
