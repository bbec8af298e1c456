/*
 * The hosting side of a room. Init listens on UDP port 3001, and ReadMessage handles handshakes
 * and disconnects from clients, keyed by endpoint. On a handshake the newcomer gets an id and is
 * told about every existing client and the host, the others are told about the newcomer, and the
 * host's room view shows it. On a disconnect the client is dropped and the others are told its id.
 * Close deletes the published room, tells every client the host is leaving, then stops listening
 * and destroys the object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Net;
using System.Net.Sockets;


public class Server : NetworkHandler {
    /// <summary>
    /// Keyed by the client's endpoint, so a second handshake from the same address and port is
    /// ignored.
    /// </summary>
    Dictionary<IPEndPoint, Player> clients;

    

    protected void Awake () {
        base.Awake();
        clients = new Dictionary<IPEndPoint, Player>();
    }

    public void Init () {
        StartListeningThread(3001);
    }

    protected override void ReadMessage (byte[] data, IPEndPoint sender) {
        NetworkReader reader = new NetworkReader(data);
        Debug.Log("[MESSAGE] Lenght: " + data.Length);
        
        while (reader.Length > 0) {
            int header = reader.ReadInt32();

            switch (header) {
                case 0: //Client disconnect
                    // Datagrams from unknown endpoints are ignored.
                    if(!clients.ContainsKey(sender)) break;
                    Debug.Log("[Client Disconnected]");
                    Lobby.LobbyRoom.RemovePlayer(clients[sender].id);
                    NetworkWriter writer = new NetworkWriter();
                    writer.WriteDatagram_ServerDisconnect(clients[sender].id);
                    // Removed before broadcasting, so the leaving client is not sent its own
                    // disconnect.
                    clients.Remove(sender);
                    SendToAll(writer.AsArray());
                    break;
                case 1: //Client handshake
                    Debug.Log("[Client Connected]");
                    HandleClientConnection(ref reader, sender);
                    break;
                default:
                    break;
            }
        }
    }

    private void HandleClientConnection (ref NetworkReader reader, IPEndPoint sender) { //This is rendered useless if the user disconnects with out properly telling the server so
        //Clients cannot resubscribe at the moment.
        if(clients.ContainsKey(sender)) return;

        NetworkWriter writer = new NetworkWriter();

        string name = reader.ReadString();
        Player newPlayer = new Player(name, GetFreeID());

        this.clients.Add(sender, newPlayer);
        

        foreach (IPEndPoint iPEndPoint in clients.Keys) {
            Debug.Log("All clients: " + clients[iPEndPoint].id + ", " + clients[iPEndPoint].name + ", " + iPEndPoint);
            // The key just added is this same sender object, so the newcomer is skipped and not
            // told about itself.
            if(iPEndPoint == sender) continue;
            writer.Clear();
            writer.WriteDatagram_ServerConnectionMessage(clients[iPEndPoint].id, clients[iPEndPoint].name);
            SendMessage(writer.AsArray(), sender);
        }
        Debug.Log("Done all clients");


        writer.Clear();
        // The host uses the reserved id 100. GetFreeID starts at 101, so no client shares it.
        writer.WriteDatagram_ServerConnectionMessage(100, Lobby.GetPlayerName());
        SendMessage(writer.AsArray(), sender);


        writer.Clear();
        writer.WriteDatagram_ServerConnectionMessage(newPlayer.id, newPlayer.name);
        // Sent to every client except the newcomer.
        SendToAll(writer.AsArray(), sender);
        Lobby.LobbyRoom.AddPlayer(newPlayer);

        Debug.Log("Sending connection confirmation");
    }

    private int GetFreeID () {
        // Returns the lowest id from 101 up that no client holds; with 101 and 103 taken it
        // returns 102.
        int currentID = 101;
        bool isPositionOccupied = false;
        int returnID;

        while (true) {
            isPositionOccupied = false;
            foreach (KeyValuePair<IPEndPoint,Player> client in this.clients) {
                if(client.Value.id == currentID) {
                    isPositionOccupied = true;
                    break;
                }
            }

            if(!isPositionOccupied) {
                returnID = currentID;
                break;
            }
            else {
                currentID++;
                continue;
            }
        }
        
        return returnID;
    }

    protected override void OnApplicationQuit() {
        base.OnApplicationQuit();
    }

    public static void Close () {
        NetworkHandler.Instance.StartCoroutine(NetworkHandler.Server.IEShutDownServer());
    }

    IEnumerator IEShutDownServer () {
        // The room record is deleted before clients are told, and the coroutine waits for that
        // request to finish.
        yield return StartCoroutine(NetworkManager.IEDeleteRoom());

        NetworkWriter writer = new NetworkWriter();
        writer.WriteDatagram_ServerDisconnect();

        Server.SendToAll(writer.AsArray());

        // Waits one frame before closing the socket.
        yield return null;
        CloseListenThread();
        Destroy(this.gameObject);
    }
    
    private void SendToAll (byte[] data, IPEndPoint exception) {
        foreach (IPEndPoint iPEndPoint in clients.Keys) {
            if(iPEndPoint == exception) continue;

            SendMessage(data, iPEndPoint);
        }
    }

    private void SendToAll (byte[] data) {
        foreach (IPEndPoint iPEndPoint in clients.Keys) {
            SendMessage(data, iPEndPoint);
        }
    }
}
