using UnityEngine;

/// <summary>
/// The body is three floats, 12 bytes, for position x, y, z. Pack and Unpack must keep the same
/// order.
/// </summary>
public class MovementDatagram {
    //Pack() handles the creation of a full datagram

    public static void Pack (NetworkObject networkObject, NetworkWriter writer) {
        writer.Write(networkObject.transform.position);
    }

    //Unpack() handles the interpretation of a full datagram

    public static void Unpack (NetworkObject networkObject, NetworkReader reader) {
        Vector3 position = reader.ReadVector3();
        networkObject.SetPosition(position);
    }
}
