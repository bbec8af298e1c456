/*
 * Singleton holding a static map from remote endpoint to Client. The map is created in Awake, so
 * AddClient needs Awake to have run first.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Net;

public class ClientManager : MonoBehaviour {
    static ClientManager Instance;

    public static Dictionary<IPEndPoint, Client> Clients;

    void Awake () {
        if(!Instance) Instance = this;
        else Destroy(this.gameObject);
        Clients = new Dictionary<IPEndPoint, Client>();
    }

    public static void AddClient (IPEndPoint endPoint, Client client) {
        Clients.Add(endPoint, client);
    }
}
