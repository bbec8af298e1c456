/*
 * Shared base for Server and Client. It owns the UDP socket and a background thread that blocks on
 * Receive and queues each datagram, with its sender, onto NetworkManager's job queue, so the
 * subclass's ReadMessage runs on the main thread. One handler is reached at a time through the
 * static Instance and its typed Server and Client casts.
 */
using UnityEngine;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class NetworkHandler : MonoBehaviour {
    protected bool isConnected = false;
    protected byte[] data = new byte[1024];

    public static NetworkHandler Instance;
    /// <summary>
    /// These casts throw if Instance is the other kind of handler.
    /// </summary>
    public static Server Server { get { return (Server)Instance; } }
    public static Client Client { get { return (Client)Instance; } }
    /// <summary>
    /// Exact type match, so a subclass of Server would not count.
    /// </summary>
    public static bool IsServer { get { return Instance.GetType() == typeof(Server); } }

    protected UdpClient socket;

    Thread listenThread;

    protected void Awake () {
        if(!Instance) Instance = this;
        else Destroy(this.gameObject);
    }

    private void Update() {
        
    }

    protected void StartListeningThread(int port) {
        this.socket = new UdpClient(port);
        listenThread = new Thread(new ThreadStart(() => ThreadMethod()));
        listenThread.Start();
    }

    private void ThreadMethod () {
        Debug.Log("STARTED THREAD");

        this.isConnected = true;
        Thread.CurrentThread.IsBackground = true;

        while (isConnected) {
            IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            byte[] receivedBytes = socket.Receive(ref sender);
            Debug.Log(sender);
            // receivedBytes and sender are new on each loop pass, so each job captures its own
            // datagram.
            NetworkManager.AddJob(() => this.ReadMessage(receivedBytes, sender));
        }
    }

    protected virtual void OnApplicationQuit() {
        this.CloseListenThread();
    }

    protected void SendMessage (byte[] data, IPEndPoint iPEndPoint) {
        if(data.Length > 1)
            this.socket.Send(data, data.Length, iPEndPoint);
    }

    protected virtual void ReadMessage (byte[] data, IPEndPoint sender) {
        Debug.Log("[ERROR] Handler read the message instead.");
    }

    protected void CloseListenThread () {
        isConnected = false;
        // Both are null-checked because this can run before StartListeningThread, for example from
        // OnApplicationQuit.
        if(socket != null)
            this.socket.Close();
        if(listenThread != null)
            this.listenThread.Abort();
    }
}
