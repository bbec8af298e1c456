/*
 * Runs the room browser. On enable it clears the listed rooms, fetches rows from the lobby web
 * service and instantiates one LobbyEntry per row. CreateRoom publishes a room, then starts a
 * local Server and opens the room view. Static members expose the room view and the typed player
 * name to the networking code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System.Net;

public class Lobby : MonoBehaviour {
    const string GET_URL = "http://lobby-host.example/GetLobbyEntries.php";
    const string SET_URL = "http://lobby-host.example/SetLobbyEntries.php";
    
    static Lobby Instance;

    public InputField input_roomName;
    [Space]
    public Transform lobbyContent;
    public LobbyEntry lobbyEntryPrefab;
    public InputField input_playerName;
    [Space]
    public LobbyRoom lobbyRoom;
    public static LobbyRoom LobbyRoom { get { return Instance.lobbyRoom; } }

    private void Awake() {
        if(!Instance)
            Instance = this;
        else
            Destroy(this.gameObject);
    }

    private void OnEnable() {
        RefreshLobbyList();
    }

    public void CreateRoom () {
        if(input_roomName.text.Length < 1) return;

        // An empty room name returns earlier. The server object is created only after the room was
        // published, because IECreateRoom calls this callback only on success.
        StartCoroutine(NetworkManager.IECreateRoom(input_roomName.text, () => {
            GameObject serverObject = Instantiate(NetworkManager.ServerPrefab);
            serverObject.GetComponent<Server>().Init();
            lobbyRoom.Enter(input_roomName.text);
        }));
    }

    //Static functions
    public static void RefreshLobbyList () {
        Debug.Log("Refresh lobby");
        // Existing entries are removed first, so each refresh lists every row once.
        foreach (Transform lobbies in Instance.lobbyContent) Destroy(lobbies.gameObject);
        Instance.StartCoroutine(Instance.LoadLobbyEntries());
    }

    IEnumerator LoadLobbyEntries () {
        string result = "";
        yield return StartCoroutine(GetDatabaseData("lobbyname, ip, lan, port", "HorrorLobby", (string ctx) => { result = ctx; }));

        // Rows are separated by "<|>" and fields by "<:>", in the order name, public IP, LAN IP,
        // port, matching the requested selection. If the request fails, result stays empty and no
        // entries appear.
        List<string> entries = new List<string>(result.Split(new string[]{"<|>"}, System.StringSplitOptions.RemoveEmptyEntries));
        for (int i = 0; i < entries.Count; i++) {
            string[] row = entries[i].Split(new string[]{"<:>"}, StringSplitOptions.RemoveEmptyEntries);
            Instantiate(lobbyEntryPrefab, lobbyContent).Init(row[0], new Connection(IPAddress.Parse(row[1]), IPAddress.Parse(row[2]), int.Parse(row[3])));
        }
    }

    IEnumerator GetDatabaseData (string selection, string table, Action<string> action) {
        List<IMultipartFormSection> wwwForm = new List<IMultipartFormSection>();
        wwwForm.Add(new MultipartFormDataSection("sel", selection));
        wwwForm.Add(new MultipartFormDataSection("table", table));


        UnityWebRequest uwr = UnityWebRequest.Post(GET_URL, wwwForm);

        yield return uwr.SendWebRequest();
        if (uwr.isNetworkError || uwr.isHttpError) {
            Debug.Log(uwr.error);
        }
        else {
            // A body of "0" means no rows, and the callback is not invoked.
            if(uwr.downloadHandler.text == "0") {
                Debug.Log("[ERROR] 0 results.");
                yield break;
            }

            action.Invoke(uwr.downloadHandler.text);
        }
    }

    public static string GetPlayerName () {
        // Falls back to a fixed default name when the field is empty.
        return string.IsNullOrEmpty(Instance.input_playerName.text) ? "Peter" :Instance.input_playerName.text;
    }
}
