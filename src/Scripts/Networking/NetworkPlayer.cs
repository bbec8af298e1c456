/*
 * A NetworkObject subtype whose LateUpdate is empty.
 */
using UnityEngine;

public class NetworkPlayer : NetworkObject
{
    void LateUpdate() {
    }
}
