/*
 * A standalone UDP chat test. StartListening binds a socket to the typed port and starts a
 * background thread that blocks on Receive. SendMessage writes the typed text as a length-prefixed
 * string and sends it from that socket to the typed address and port. Received datagrams go back
 * to the main thread through a job queue that Update drains, and their text is prepended to the
 * message board. At start it also looks up and logs the machine's public IP.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class NetworkTest : MonoBehaviour {
    //UI
    public InputField ipInput;
    public InputField portInput;
    public InputField messageInput;
    public InputField myPortInput;

    public TextMeshProUGUI messageBoard;

    byte[] data = new byte[1024];
    bool isConnected = false;

    UdpClient socket;
    Thread listenThread;

    /// <summary>
    /// Receive-thread work is queued here because the message board is updated on the main thread,
    /// where Update runs.
    /// </summary>
    private ConcurrentQueue<Action> JobQueue = new ConcurrentQueue<Action>();


    private void Start () {
        StartCoroutine(GetPublicIP());
    }

    private void Update() {
        Action job;
        // Drains every queued job each frame, so all messages received between frames appear in
        // that frame.
        while(JobQueue.TryDequeue(out job)) {
            job.Invoke();
        }
    }

    public void StartListening () {
        // Throws on a non-numeric port field. SendMessage uses this socket, so listening has to
        // start before sending.
        socket = new UdpClient(int.Parse(myPortInput.text));
        listenThread = new Thread(new ThreadStart(() => ThreadMethod()));
        listenThread.Start();
    }

    public void ThreadMethod () {
        this.isConnected = true;
        Thread.CurrentThread.IsBackground = true;

        while (isConnected) {
            IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
            // Blocks until a datagram arrives; sender is overwritten with the remote endpoint.
            byte[] receivedBytes = socket.Receive(ref sender);
            Debug.Log(sender);
            ReadMessage(receivedBytes);
        }
    }

    private void OnApplicationQuit() {
        socket.Close();
        listenThread.Abort();
    }

    private void ReadMessage (byte[] data) {
        NetworkReader reader = new NetworkReader(data);
        // The reader is created on the receive thread, but ReadString runs later inside the job,
        // on the main thread.
        AddJob(() => PrintMessage(reader.ReadString()));
    }

    public void SendMessage () {
        NetworkWriter writer = new NetworkWriter();
        writer.Write(messageInput.text);
        messageInput.text = "";
        byte[] dataToSend = writer.AsArray();
        
        if(dataToSend.Length > 1)
            socket.Send(dataToSend, dataToSend.Length, new IPEndPoint(IPAddress.Parse(ipInput.text),int.Parse(portInput.text)));
    }

    IEnumerator GetPublicIP() {
        UnityWebRequest myExtIPWWW = UnityWebRequest.Get("http://checkip.dyndns.org");
        yield return myExtIPWWW.SendWebRequest();
        if (myExtIPWWW.isNetworkError || myExtIPWWW.isHttpError) {
            Debug.Log(myExtIPWWW.error);
            yield break;
        }
        string myExtIP = myExtIPWWW.downloadHandler.text;
        Debug.Log(myExtIP);
        // Keeps the text after the first colon and before the next '<', so a body like "x: y<z"
        // yields " y", which is trimmed before parsing.
        myExtIP = myExtIP.Substring(myExtIP.IndexOf(":") + 1);
        if (myExtIP.IndexOf("<") < 0) yield break;
        myExtIP = myExtIP.Substring(0, myExtIP.IndexOf("<"));
        Debug.Log(myExtIP);
        IPAddress ip;
        if (IPAddress.TryParse(myExtIP.Trim(), out ip))
            Debug.Log(ip);
    }

    private void AddJob (Action job) {
        JobQueue.Enqueue(job);
    }

    private void PrintMessage (string message) {
        messageBoard.text = "[] " + message + "\n" + messageBoard.text;
    }
}
