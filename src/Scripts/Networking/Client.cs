/*
 * The joining side of a room. Init opens a UDP socket on port 3000, decides whether to reach the
 * room over the LAN or the internet, and sends a handshake of header 1 plus the player name.
 * Server datagrams are handled on the main thread as header-prefixed messages that add or remove
 * players in the room view, or close the room when the host leaves.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Net;
using System.Net.Sockets;

public class Client : NetworkHandler {
    IPEndPoint server;

    Dictionary<int,Player> players = new Dictionary<int,Player>();

    private void Awake () {
        base.Awake();
    }


    public void Init (Connection connection) {
        StartListeningThread(3000);
        ConnectToServer(connection);
    }

    protected override void ReadMessage (byte[] data, IPEndPoint sender) {
        NetworkReader reader = new NetworkReader(data);

        // One datagram can carry several messages, read in order until the bytes run out.
        while (reader.Length > 0) {
            int header = reader.ReadInt32();
            switch (header) {
                case 0:
                    int id = reader.ReadInt32();
                    // Id 100 is the host's id, so its disconnect ends the session instead of
                    // removing one player.
                    if(id == 100)
                        Lobby.LobbyRoom.Exit();
                    else
                        Lobby.LobbyRoom.RemovePlayer(id);
                    break;
                case 1:
                    Debug.Log("[CLIENT] Player Connected");
                    int c_id = reader.ReadInt32();
                    string c_name = reader.ReadString();
                    Player p = new Player(c_name, c_id);
                    // Throws if the same id is announced twice.
                    players.Add(c_id, p);
                    Lobby.LobbyRoom.AddPlayer(p);
                    break;
            }
        }
    }

    private void ConnectToServer (Connection connection) {
        StartCoroutine(IEConnectToServer(connection));
    }

    IEnumerator IEConnectToServer (Connection connection) {
        NetworkWriter writer = new NetworkWriter();
        
        // Starts as the LAN address and is replaced only if the public lookup succeeds.
        IPAddress myPublicIP = NetworkManager.GetLANIP();
        yield return StartCoroutine(NetworkManager.IEGetPublicIP((IPAddress ctx) => {myPublicIP = ctx;}));

        // A room whose public IP matches ours is on the same network, so the client uses the
        // room's LAN address and server port 3001 instead of the advertised port.
        if(connection.ip.ToString().Equals(myPublicIP.ToString())) {
            server = new IPEndPoint(connection.lan, 3001);
            Debug.Log("Connecting to a LAN server: " + connection.lan);
        } else {
            server = new IPEndPoint(connection.ip, connection.port);
            Debug.Log("Connecting to an internet server");
        }
        
        writer.Write(1);
        writer.Write(Lobby.GetPlayerName());
        SendToServer(writer.AsArray());
        Debug.Log("[CLIENT] Sent message to connect to server: " + server);
    }

    public static void Close () {
        NetworkWriter writer = new NetworkWriter();
        // Header 0 alone; the server works out who left from the sending endpoint.
        writer.WriteDatagram_ClientDisconnect();
        NetworkHandler.Client.SendToServer(writer.AsArray());
        NetworkHandler.Client.CloseListenThread();
        Destroy(NetworkHandler.Instance.gameObject);
        
    }

    private void SendToServer (byte[] data) {
        SendMessage(data, server);
    }
}
