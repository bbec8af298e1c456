/*
 * Holds the app-wide networking services: a singleton with the client and server prefabs, and a
 * thread-safe job queue that Update drains on the main thread for the listening threads. Its
 * coroutines look up the public IP and publish or delete this machine's room through form posts to
 * the lobby web service. Connection bundles a room's public IP, LAN IP and port as read from the
 * lobby list. Awake also starts a public IP lookup that fills MyIP with port 3000 once it
 * succeeds.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System;
using UnityEngine;
using UnityEngine.Networking;

public struct Connection {
    public IPAddress ip;
    public IPAddress lan;
    public int port;

    public Connection(IPAddress ip, IPAddress lan, int port) {
        this.ip = ip;
        this.lan = lan;
        this.port = port;
    }
}

public class NetworkManager : MonoBehaviour {
    static NetworkManager Instance;
    public static IPEndPoint MyIP;
    
    const string GET_URL = "http://lobby-host.example/GetLobbyEntries.php";
    const string SET_URL = "http://lobby-host.example/SetLobbyEntries.php";

    public GameObject clientPrefab;
    public GameObject serverPrefab;

    public static GameObject ServerPrefab { get { return Instance.serverPrefab; } }
    public static GameObject ClientPrefab { get { return Instance.clientPrefab; } }
    
    protected ConcurrentQueue<Action> jobQueue;

    private void Awake() {
        if(!Instance)
            Instance = this;
        else
            Destroy(this.gameObject);

        jobQueue = new ConcurrentQueue<Action>();
        // MyIP is set only when this lookup succeeds.
        StartCoroutine(IEGetPublicIP((IPAddress ctx) => MyIP = new IPEndPoint(ctx, 3000)));
    }

    private void Update() {
        Action job;
        // Keeps dequeuing until the queue is empty, so jobs added while draining also run this
        // frame.
        while(Instance.jobQueue.TryDequeue(out job)) {
            job.Invoke();
        }
    }

    public static IEnumerator IEGetPublicIP(Action<IPAddress> ipRef) {
        UnityWebRequest myExtIPWWW = UnityWebRequest.Get("http://checkip.dyndns.org");
        yield return myExtIPWWW.SendWebRequest();
        if (myExtIPWWW.isNetworkError || myExtIPWWW.isHttpError) {
            Debug.Log(myExtIPWWW.error);
            yield break;
        }
        string myExtIP = myExtIPWWW.downloadHandler.text;
        // Takes the text after the first colon up to the next '<', trimmed, so "x: y<z" gives "y".
        // Without a '<' or a parsable address, the callback is never invoked.
        myExtIP = myExtIP.Substring(myExtIP.IndexOf(":") + 1);
        IPAddress ip;
        if (myExtIP.IndexOf("<") < 0 || !IPAddress.TryParse(myExtIP.Substring(0, myExtIP.IndexOf("<")).Trim(), out ip)) {
            Debug.Log("[Public IP lookup failed]");
            yield break;
        }
        ipRef.Invoke(ip);
    }

    public static IEnumerator IEDeleteRoom () {
        bool gotSent = false;
        IPAddress myIp = GetLANIP();
        yield return Instance.StartCoroutine(IEGetPublicIP((IPAddress ctx) => {myIp = ctx;}));
        
        // The room is identified by public IP and port 3001. If the lookup failed, the LAN address
        // is sent instead.
        Dictionary<string, string> room = new Dictionary<string, string> { { "action", "delete" }, { "ip", myIp.ToString() }, { "port", "3001" } };
        yield return Instance.StartCoroutine(IESend(room, (bool ctx) => { gotSent = ctx; }));
        
        Debug.Log(gotSent ? "[Deleted Lobby]" : "[Delete lobby failed]");
        // The list refreshes whether or not the delete succeeded.
        Lobby.RefreshLobbyList();
    }

    public static IEnumerator IESend (Dictionary<string, string> fields, Action<bool> gotSent) {
        List<IMultipartFormSection> wwwForm = new List<IMultipartFormSection>();
        foreach (KeyValuePair<string, string> field in fields)
            wwwForm.Add(new MultipartFormDataSection(field.Key, field.Value));

        UnityWebRequest uwr = UnityWebRequest.Post(SET_URL, wwwForm);

        yield return uwr.SendWebRequest();
        if (uwr.isNetworkError || uwr.isHttpError) {
            Debug.Log(uwr.error);
            Debug.Log("Returned NOTHING!");
            gotSent(false);
        }
        else {
            // Only a body of exactly "1" counts as success.
            if(uwr.downloadHandler.text == "1")
                gotSent.Invoke(true);
            else
                gotSent.Invoke(false);
        }
    }

    public static IEnumerator IECreateRoom (string roomName, Action onDone) {
        bool gotSent = false;

        IPAddress myIp = GetLANIP();
        yield return Instance.StartCoroutine(IEGetPublicIP((IPAddress ctx) => {myIp = ctx;}));

        // "ip" is the public address when the lookup succeeded and otherwise the LAN address, so
        // both fields can hold the same value.
        Dictionary<string, string> room = new Dictionary<string, string> { { "action", "insert" }, { "lobbyname", roomName }, { "ip", myIp.ToString() }, { "lan", GetLANIP().ToString() }, { "port", "3001" } };
        Debug.Log(string.Join(", ", room));
        yield return Instance.StartCoroutine(IESend(room, (bool ctx) => { gotSent = ctx; }));
        
        Debug.Log(gotSent ? "[Published Lobby]" : "[Lobby publish failed]");
        if(gotSent)
            onDone();
    }

    /// <summary>
    /// Returns the first IPv4 address of this host, or the loopback address when there is none.
    /// </summary>
    public static IPAddress GetLANIP () {
        IPAddress[] ips = Dns.GetHostAddresses(Dns.GetHostName());
        foreach (IPAddress ip in ips) {
            if (ip.AddressFamily == AddressFamily.InterNetwork) {
                return ip;
            }
        }
        return IPAddress.Parse("127.0.0.1");
    }

    public static void AddJob (Action job) {
        Instance.jobQueue.Enqueue(job);
    }
}
