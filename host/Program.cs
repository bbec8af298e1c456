// The host's part that Unity plays for the game: builds the scene, runs the frames and hands the user's typed commands to them.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Holds the components that Do and Show reach; only Build fills these fields, so a GameScene made
/// with new has them all null.
/// </summary>
public class GameScene {
    public Lobby lobby;
    public LobbyRoom lobbyRoom;
    public LoadingScreen loadingScreen;
    public NetworkTest networkTest;
    public CustomToggle toggle;

    // The scene as the inspector wires it; prefabs are held out of it, in an inactive holder, as Unity holds prefab assets.
    public static GameScene Build() {
        // The root starts inactive so the components added below get no Awake or OnEnable while
        // their references are still unset; activating it at the end wakes them with all the
        // wiring done.
        Transform scene = new GameObject("Scene").transform;
        scene.gameObject.SetActive(false);
        Transform prefabs = new GameObject("Prefabs").transform;
        // This holder stays inactive, so the templates under it never wake; their own objects keep
        // activeSelf true, so a copy placed under an active parent runs.
        prefabs.gameObject.SetActive(false);
        var built = new GameScene();

        NetworkManager networkManager = Add<NetworkManager>("NetworkManager", scene);
        networkManager.clientPrefab = Add<Client>("Client", prefabs).gameObject;
        networkManager.serverPrefab = Add<Server>("Server", prefabs).gameObject;

        LobbyRoom lobbyRoom = built.lobbyRoom = Add<LobbyRoom>("LobbyRoom", scene);
        // Inactive on its own, so it stays hidden when the root is activated, and Show leaves the
        // room out until something activates it.
        lobbyRoom.gameObject.SetActive(false);
        lobbyRoom.lobbyPlayerPrefab = Add<LobbyPlayer>("LobbyPlayer", prefabs);
        // A child of the template, so Instantiate points each copy's playerName at the copy's own
        // label; the lobby entry's roomNameText works the same way.
        lobbyRoom.lobbyPlayerPrefab.playerName = Add<TextMeshProUGUI>("PlayerName", lobbyRoom.lobbyPlayerPrefab.transform);
        lobbyRoom.scrollContent = new GameObject("ScrollContent").transform;
        lobbyRoom.scrollContent.parent = lobbyRoom.transform;
        lobbyRoom.lobbyRoomName = Add<TextMeshProUGUI>("LobbyRoomName", lobbyRoom.transform);

        Lobby lobby = built.lobby = Add<Lobby>("Lobby", scene);
        lobby.input_roomName = Add<InputField>("RoomNameInput", lobby.transform);
        lobby.input_playerName = Add<InputField>("PlayerNameInput", lobby.transform);
        lobby.lobbyContent = new GameObject("LobbyContent").transform;
        lobby.lobbyContent.parent = lobby.transform;
        lobby.lobbyEntryPrefab = Add<LobbyEntry>("LobbyEntry", prefabs);
        lobby.lobbyEntryPrefab.roomNameText = Add<TextMeshProUGUI>("RoomName", lobby.lobbyEntryPrefab.transform);
        lobby.lobbyRoom = lobbyRoom;

        built.loadingScreen = Add<LoadingScreen>("LoadingScreen", scene);
        Add<GameManager>("GameManager", scene);
        Add<PlayerController>("PlayerController", scene);

        NetworkTest networkTest = built.networkTest = Add<NetworkTest>("NetworkTest", scene);
        networkTest.ipInput = Add<InputField>("IPInput", networkTest.transform);
        networkTest.portInput = Add<InputField>("PortInput", networkTest.transform);
        networkTest.messageInput = Add<InputField>("MessageInput", networkTest.transform);
        networkTest.myPortInput = Add<InputField>("MyPortInput", networkTest.transform);
        networkTest.messageBoard = Add<TextMeshProUGUI>("MessageBoard", networkTest.transform);

        CustomToggle toggle = built.toggle = Add<CustomToggle>("Toggle", scene);
        toggle.targetText = Add<TextMeshProUGUI>("Label", toggle.transform);
        toggle.targetGraphic = Add<Image>("Background", toggle.transform);
        toggle.onText = "On";
        toggle.offText = "Off";
        toggle.onColor = new Color(0f, 0.8f, 0f);
        toggle.hoverOnColor = new Color(0f, 1f, 0f);
        toggle.offColor = new Color(0.8f, 0f, 0f);
        toggle.hoverOffColor = new Color(1f, 0f, 0f);

        // Wakes every component under the root, each object's own before its children's, but not
        // the room or anything under it, which stay asleep while the room is inactive.
        scene.gameObject.SetActive(true);
        return built;
    }

    /// <summary>
    /// AddComponent wakes the new component at once only when the parent chain is active, and
    /// during Build it never is, since both roots start inactive.
    /// </summary>
    static T Add<T>(string name, Transform parent) where T : Component {
        var gameObject = new GameObject(name);
        gameObject.transform.parent = parent;
        return gameObject.AddComponent<T>();
    }

    // One user's action on one element of the screen.
    public void Do(string command) {
        string[] words = command.Trim().Split(new[] { ' ' }, 4);
        // Everything after the command word, trimmed: "name Ann Lee" sets the name to "Ann Lee".
        string rest = command.Trim().Substring(words[0].Length).Trim();
        switch (words[0]) {
            case "name": lobby.input_playerName.text = rest; break;
            case "room": lobby.input_roomName.text = rest; break;
            case "create": lobby.CreateRoom(); break;
            // Rooms are numbered from 1, as Show lists them; a number out of range or not a number
            // throws here, and Main logs it and goes on.
            case "join": lobby.lobbyContent.Cast<Transform>().ElementAt(int.Parse(rest) - 1).GetComponent<LobbyEntry>().JoinRoom(); break;
            case "refresh": Lobby.RefreshLobbyList(); break;
            case "exit": lobbyRoom.Exit(); break;
            case "listen":
                networkTest.myPortInput.text = rest;
                networkTest.StartListening();
                break;
            case "send":
                networkTest.ipInput.text = words[1];
                networkTest.portInput.text = words[2];
                networkTest.messageInput.text = words.Length > 3 ? words[3] : "";
                networkTest.SendMessage();
                break;
            case "toggle": ((IPointerClickHandler)toggle).OnPointerClick(new PointerEventData()); break;
            case "enter": toggle.OnPointerEnter(new PointerEventData()); break;
            case "leave": toggle.OnPointerExit(new PointerEventData()); break;
            // A word that matches no case is ignored.
            case "show": Console.Write(Show()); break;
        }
    }

    /// <summary>
    /// The toggle line shows its label and colour, for example "Toggle: Off RGBA(0.800, 0.000,
    /// 0.000, 1.000)".
    /// </summary>
    public string Show() {
        string shown = "Lobby:\n" + string.Concat(lobby.lobbyContent.Cast<Transform>().Select((entry, i) =>
            "  " + (i + 1) + ". " + entry.GetComponent<LobbyEntry>().roomNameText.text + "\n"));
        if (lobbyRoom.gameObject.activeSelf)
            shown += "Room " + lobbyRoom.lobbyRoomName.text + ":\n" + string.Concat(lobbyRoom.scrollContent.Cast<Transform>().Select(player =>
                "  " + player.GetComponent<LobbyPlayer>().playerName.text + "\n"));
        return shown + "Board:\n" + networkTest.messageBoard.text + "\nToggle: " + toggle.targetText.text + " " + toggle.targetGraphic.color + "\n";
    }
}

public static class Program {
    static void Main() {
        GameScene scene = GameScene.Build();
        var commands = new ConcurrentQueue<string>();
        // Console.ReadLine blocks, so this thread feeds the queue and frames never wait for input;
        // as a background thread it can't keep the process alive, and end of input queues quit.
        new Thread(() => {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Enqueue(line);
            commands.Enqueue("quit");
        }) { IsBackground = true }.Start();

        // About 30 frames a second: queued commands run between frames on this thread only, so no
        // other thread touches the scene.
        while (true) {
            while (commands.TryDequeue(out string command)) {
                // Frames.Quit sends OnApplicationQuit and destroys every object; commands queued
                // after quit are never run.
                if (command.Trim() == "quit") {
                    Frames.Quit();
                    return;
                }
                try {
                    if (command.Trim().Length > 0) scene.Do(command);
                } catch (Exception e) {
                    Debug.Log(e);
                }
            }
            Frames.Run();
            Thread.Sleep(33);
        }
    }
}
