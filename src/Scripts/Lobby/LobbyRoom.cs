/*
 * The room view listing players. Enter clears the list and adds the local name. AddPlayer(Player)
 * and RemovePlayer track remote players by network id, and Exit shuts down this side's Server or
 * Client and returns to the room list.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class LobbyRoom : MonoBehaviour {
    public LobbyPlayer lobbyPlayerPrefab;
    [Space]
    public Transform scrollContent;

    public TextMeshProUGUI lobbyRoomName;

    /// <summary>
    /// Keyed by network id; the local player's entry from AddPlayer(string) is not stored here.
    /// </summary>
    private Dictionary<int, LobbyPlayer> lobbyPlayers;

    private void Awake() {
        lobbyPlayers = new Dictionary<int, LobbyPlayer>();
    }

    public void AddPlayer (Player player) {
        LobbyPlayer lobbyPlayer = Instantiate(this.lobbyPlayerPrefab, scrollContent).GetComponent<LobbyPlayer>();
        lobbyPlayer.Init(player.name);
        // Dictionary.Add throws if this id is already shown.
        lobbyPlayers.Add(player.id, lobbyPlayer);
    }

    public void AddPlayer (string myName) {
        LobbyPlayer lobbyPlayer = Instantiate(this.lobbyPlayerPrefab, scrollContent).GetComponent<LobbyPlayer>();
        lobbyPlayer.Init(myName);
    }

    public void Enter (string lobbyRoomName) {
        gameObject.SetActive(true);
        foreach (Transform child in scrollContent) Destroy(child.gameObject);
        this.lobbyRoomName.text = lobbyRoomName;
        AddPlayer(Lobby.GetPlayerName());
    }

    public void Exit () {
        gameObject.SetActive(false);

        // Chooses the shutdown path by whether the live handler is a Server.
        if(NetworkHandler.IsServer)
            Server.Close();
        else
            Client.Close();
        
        lobbyPlayers.Clear();
        Lobby.RefreshLobbyList();
    }

    public void RemovePlayer (int id) {
        // Unknown ids are logged and ignored.
        if(!lobbyPlayers.ContainsKey(id)) { 
            Debug.Log("Tried remove player that doesn't exist");
            return;
        }

        LobbyPlayer lobbyPlayer = lobbyPlayers[id];
        lobbyPlayers.Remove(id);

        Destroy(lobbyPlayer.gameObject);
    }
}
