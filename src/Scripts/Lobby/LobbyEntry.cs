/*
 * One row in the room list. Init stores the room name and its Connection, and JoinRoom creates a
 * Client from the prefab, connects it to that Connection and opens the room view.
 */
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;


public class LobbyEntry : MonoBehaviour {
    [Space]
    public TextMeshProUGUI roomNameText;
    private Connection connection;

    public void Init (string roomName, Connection connection) {
        this.roomNameText.text = roomName;
        this.connection = connection;
    }

    public void JoinRoom () {
        GameObject clientObject = Instantiate(NetworkManager.ClientPrefab);
        clientObject.GetComponent<Client>().Init(this.connection);
        Lobby.LobbyRoom.Enter(this.roomNameText.text);
    }
}
