/*
 * Drives the game's screens end to end: each test gets a fresh scene and a fresh lobby service,
 * sets input fields, calls the screens' handlers, then runs frames until the work it started is
 * done. Lobby HTTP traffic reaches the service through the process-wide default web proxy. UDP
 * traffic is checked byte for byte against datagrams built with the game's own NetworkWriter.
 * Console output, where Debug.Log writes, is caught in a StringWriter so tests can search it, and
 * is printed after each test. Teardown quits the frames, destroying every object and dropping
 * pending coroutines, so the next Build starts from an empty world.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NUnit.Framework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;

// The game's scene as host/ builds it, its frames run here, the lobby stand-in reached as the proxy. One process holds
// one NetworkHandler, so a test is the host or the member, and a UdpClient on loopback plays the other side.
public class GameTests {
    /// <summary>
    /// The game's fixed UDP ports on loopback: a hosting server listens on 3001 and a member's
    /// client on 3000, so test peers send handshakes to ServerPort and room messages to ClientPort.
    /// </summary>
    static readonly IPEndPoint ServerPort = new IPEndPoint(IPAddress.Loopback, 3001), ClientPort = new IPEndPoint(IPAddress.Loopback, 3000);
    Process lobbyService;
    GameScene scene;
    TextWriter console;
    StringWriter log;

    /// <summary>
    /// Binding to port 0 lets the system pick a port, which is read and then freed, so it is only
    /// known to be free at that moment; besides the lobby service it also gives a proxy port where
    /// nothing answers.
    /// </summary>
    static int FreePort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    // A new lobby service for each test, so that each starts with no rooms.
    [SetUp]
    public void StartLobbyService() {
        // Walks up from the test directory to the first folder holding stubs/lobby_server.py; if
        // there is none, GetDirectoryName reaches null and Path.Combine throws.
        int port = FreePort();
        string root = TestContext.CurrentContext.TestDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/lobby_server.py"))) root = Path.GetDirectoryName(root);
        // Standard error is redirected and read in the background, so the service's error output
        // is drained and not left in the pipe.
        lobbyService = Process.Start(new ProcessStartInfo("python3", "stubs/lobby_server.py " + port) { WorkingDirectory = root, UseShellExecute = false, RedirectStandardError = true });
        lobbyService.BeginErrorReadLine();
        // Every HttpWebRequest in this process, the game's lobby calls included, now goes to the
        // service whatever host its URL names, such as lobby-host.example in Rows.
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        // Polls up to 100 times, 50 ms apart (about five seconds), until the service accepts TCP;
        // if it never does, the loop ends without failing and the test goes on.
        for (int i = 0; i < 100; i++, Thread.Sleep(50)) {
            try { new TcpClient("127.0.0.1", port).Close(); return; } catch (SocketException) { }
        }
    }

    [TearDown]
    public void StopLobbyService() { lobbyService.Kill(); }

    [SetUp]
    public void BuildScene() {
        console = Console.Out;
        // Debug.Log writes to Console, so from here on everything the game logs lands in log.
        Console.SetOut(log = new StringWriter());
        scene = GameScene.Build();
        // Lets the coroutines the scene starts on waking finish before the test begins.
        Idle();
    }

    [TearDown]
    public void Quit() {
        // Destroys every object and drops pending coroutines, so the next BuildScene starts empty;
        // the captured log is then written to the real console.
        Frames.Quit();
        Console.SetOut(console);
        Console.Write(log);
    }

    /// <summary>
    /// Runs frames 10 ms apart until done holds or time runs out (five seconds by default), then
    /// checks done once more, so a condition met on the last frame still counts.
    /// </summary>
    static bool RunUntil(Func<bool> done, double seconds = 5) {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); !done() && DateTime.Now < end; Thread.Sleep(10)) Frames.Run();
        return done();
    }

    /// <summary>
    /// Only pending coroutines count, so tests wait for datagrams with RunUntil or Expect.
    /// </summary>
    static void Idle() { Assert.That(RunUntil(() => Frames.coroutines.Count == 0), "the frames never went idle"); }

    /// <summary>
    /// Writes a lobby row through the game's NetworkManager.IESend, without the screens, run as a
    /// coroutine on the lobby; the callback's flag must come back true.
    /// </summary>
    void Set(string action, string name, string ip, string lan, int port) {
        bool ran = false;
        var room = new Dictionary<string, string> { { "action", action }, { "lobbyname", name }, { "ip", ip }, { "lan", lan }, { "port", port.ToString() } };
        scene.lobby.StartCoroutine(NetworkManager.IESend(room, sent => ran = sent));
        Idle();
        Assert.That(ran, action + " " + name);
    }

    /// <summary>
    /// Reads the lobby table directly: one "name&lt;:&gt;ip&lt;:&gt;lan&lt;:&gt;port&lt;|&gt;" row
    /// per room, or "0" when the table is empty.
    /// </summary>
    static string Rows() {
        UnityWebRequest request = UnityWebRequest.Post("http://lobby-host.example/GetLobbyEntries.php", new System.Collections.Generic.List<IMultipartFormSection> {
            new MultipartFormDataSection("sel", "lobbyname, ip, lan, port"), new MultipartFormDataSection("table", "HorrorLobby") });
        AsyncOperation sent = request.SendWebRequest();
        RunUntil(() => sent.isDone);
        return request.downloadHandler.text;
    }

    string[] Entries() { return scene.lobby.lobbyContent.Cast<Transform>().Select(t => t.GetComponent<LobbyEntry>().roomNameText.text).ToArray(); }

    string[] Players() { return scene.lobbyRoom.scrollContent.Cast<Transform>().Select(t => t.GetComponent<LobbyPlayer>().playerName.text).ToArray(); }

    // Whether a game socket holds the port: a bind without address reuse fails then.
    static bool Held(int port) {
        // Binding to every address on the port with exclusive use fails while any socket holds it;
        // a bind that succeeds is released at once by the using block, and any socket error counts
        // as held.
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true }) {
            try { socket.Bind(new IPEndPoint(IPAddress.Any, port)); return false; } catch (SocketException) { return true; }
        }
    }

    /// <summary>
    /// Port 0 lets the system choose, for peers that play members; a fixed port plays a room's
    /// server.
    /// </summary>
    static UdpClient Peer(string ip, int port) { return new UdpClient(new IPEndPoint(IPAddress.Parse(ip), port)); }

    static byte[] Datagram(Action<NetworkWriter> write) {
        var writer = new NetworkWriter();
        write(writer);
        return writer.AsArray();
    }

    static void Send(UdpClient peer, IPEndPoint to, Action<NetworkWriter> write) {
        byte[] data = Datagram(write);
        peer.Send(data, data.Length, to);
    }

    /// <summary>
    /// Takes exactly one datagram per call, so Expects in a row also check the order of arrival.
    /// </summary>
    static void Expect(UdpClient peer, Action<NetworkWriter> write) {
        Assert.That(RunUntil(() => peer.Available > 0), "nothing received");
        IPEndPoint sender = null;
        Assert.That(peer.Receive(ref sender), Is.EqualTo(Datagram(write)));
    }

    /// <summary>
    /// Hosts a room as Hank; the tests below show the host holds ID 100.
    /// </summary>
    void Host(string room) {
        scene.lobby.input_playerName.text = "Hank";
        scene.lobby.input_roomName.text = room;
        scene.lobby.CreateRoom();
        Idle();
    }

    static void Hello(UdpClient peer, string name) { Send(peer, ServerPort, w => w.WriteDatagram_ClientConnectionMessage(name)); }

    // Joins the only room of the lobby; the test's server peer sees the handshake.
    void Join(string ip, string lan, int port, UdpClient server) {
        scene.lobby.input_playerName.text = "Bob";
        // Goes through the real screen path: a row in the lobby, a refresh, then JoinRoom on the
        // entry; Single throws unless the lobby lists exactly one room.
        Set("insert", "Den", ip, lan, port);
        Lobby.RefreshLobbyList();
        Idle();
        scene.lobby.lobbyContent.Cast<Transform>().Single().GetComponent<LobbyEntry>().JoinRoom();
        Idle();
        Expect(server, w => w.WriteDatagram_ClientConnectionMessage("Bob"));
    }

    [Test]
    public void LobbyListsEachRoomAndNoneWhenEmpty() {
        Set("insert", "Den", "127.0.0.2", "127.0.0.2", 3001);
        Set("insert", "Far", "127.0.0.3", "127.0.0.3", 3001);
        Lobby.RefreshLobbyList();
        Idle();
        Assert.That(Entries(), Is.EqualTo(new[] { "Den", "Far" }));

        Set("delete", "Den", "127.0.0.2", "127.0.0.2", 3001);
        Set("delete", "Far", "127.0.0.3", "127.0.0.3", 3001);
        Lobby.RefreshLobbyList();
        Idle();
        Assert.That(Entries(), Is.Empty);
        StringAssert.Contains("[ERROR] 0 results.", log.ToString());
    }

    [Test]
    public void CreateRoomPublishesItListensAndOpensTheRoomUnderThePlayersName() {
        scene.lobby.input_roomName.text = @"Ann's \o/ Den";
        scene.lobby.CreateRoom();
        Idle();
        Assert.That(Rows(), Is.EqualTo(@"Ann's \o/ Den<:>127.0.0.1<:>" + NetworkManager.GetLANIP() + "<:>3001<|>"));
        Assert.That(scene.lobbyRoom.lobbyRoomName.text, Is.EqualTo(@"Ann's \o/ Den"));
        // No player name was typed, and the room lists the player as Peter.
        Assert.That(Players(), Is.EqualTo(new[] { "Peter" }));
        Assert.That(Held(3001), "the server listens");

        // When the IP page can't be reached, the lookup leaves the address to the caller.
        WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", FreePort());
        bool found = false;
        scene.lobby.StartCoroutine(NetworkManager.IEGetPublicIP(ip => found = true));
        Idle();
        Assert.That(found, Is.False);
        StringAssert.DoesNotContain("Exception", log.ToString());
    }

    [Test]
    public void CreateRoomWithoutANameDoesNothing() {
        scene.lobby.CreateRoom();
        Idle();
        Assert.That(Rows(), Is.EqualTo("0"));
        Assert.That(scene.lobbyRoom.gameObject.activeSelf, Is.False);
    }

    [Test]
    public void JoinSendsTheNameToTheRoomsLanAddressAndListsItsPlayers() {
        using (UdpClient server = Peer("127.0.0.1", 3001)) {
            Join("127.0.0.1", "127.0.0.1", 3005, server);
            Assert.That(scene.lobbyRoom.lobbyRoomName.text, Is.EqualTo("Den"));
            Send(server, ClientPort, w => w.WriteDatagram_ServerConnectionMessage(101, "Ann"));
            Send(server, ClientPort, w => w.WriteDatagram_ServerConnectionMessage(100, "Hank"));
            // The member lists itself first, then the others in the order their messages arrive;
            // RunUntil waits for frames to handle the datagrams.
            Assert.That(RunUntil(() => Players().SequenceEqual(new[] { "Bob", "Ann", "Hank" })), string.Join(", ", Players()));
        }
    }

    [Test]
    public void JoinSendsToTheRoomsIPAndPortWhenItIsNotOnTheOwnPublicIP() {
        using (UdpClient server = Peer("127.0.0.2", 3005)) Join("127.0.0.2", "127.0.0.1", 3005, server);
    }

    [Test]
    public void HostAdmitsPlayersFromID101AndTellsEachOfTheOthers() {
        Host("Den");
        using (UdpClient ann = Peer("127.0.0.1", 0), ben = Peer("127.0.0.1", 0)) {
            Hello(ann, "Ann");
            // A newcomer gets one message for each player already present: Ann hears only of Hank,
            // Ben hears of Ann (101) then Hank (100), and Ann is told of Ben with the next ID,
            // 102.
            Expect(ann, w => w.WriteDatagram_ServerConnectionMessage(100, "Hank"));
            Hello(ben, "Ben");
            Expect(ben, w => w.WriteDatagram_ServerConnectionMessage(101, "Ann"));
            Expect(ben, w => w.WriteDatagram_ServerConnectionMessage(100, "Hank"));
            Expect(ann, w => w.WriteDatagram_ServerConnectionMessage(102, "Ben"));
            Assert.That(Players(), Is.EqualTo(new[] { "Hank", "Ann", "Ben" }));
        }
    }

    [Test]
    public void HostIgnoresARepeatedHandshakeDropsALeaverAndGivesItsIDAgain() {
        Host("Den");
        using (UdpClient ann = Peer("127.0.0.1", 0), ben = Peer("127.0.0.1", 0), cal = Peer("127.0.0.1", 0)) {
            Hello(ann, "Ann");
            Expect(ann, w => w.WriteDatagram_ServerConnectionMessage(100, "Hank"));
            // A second hello from the same endpoint is ignored: Ben's welcome still names only Ann
            // and Hank, and three players remain.
            Hello(ann, "Ann");
            Hello(ben, "Ben");
            Expect(ben, w => w.WriteDatagram_ServerConnectionMessage(101, "Ann"));
            Expect(ben, w => w.WriteDatagram_ServerConnectionMessage(100, "Hank"));
            Assert.That(Players(), Is.EqualTo(new[] { "Hank", "Ann", "Ben" }));

            Send(ann, ServerPort, w => w.WriteDatagram_ClientDisconnect());
            Expect(ben, w => w.WriteDatagram_ServerDisconnect(101));
            Assert.That(Players(), Is.EqualTo(new[] { "Hank", "Ben" }));
            // Ann's second goodbye, after she has gone, must be ignored; the freed ID 101 then
            // goes to Cal.
            Send(ann, ServerPort, w => w.WriteDatagram_ClientDisconnect());

            Hello(cal, "Cal");
            Expect(ben, w => w.WriteDatagram_ServerConnectionMessage(101, "Cal"));
            StringAssert.DoesNotContain("KeyNotFoundException", log.ToString(), "a repeated goodbye is ignored");
        }
    }

    [Test]
    public void LeavingTellsTheServerClosesTheSocketAndGoesBackToARefreshedLobby() {
        using (UdpClient server = Peer("127.0.0.1", 3001)) {
            Join("127.0.0.1", "127.0.0.1", 3001, server);
            Send(server, ClientPort, w => w.WriteDatagram_ServerConnectionMessage(101, "Ann"));
            Send(server, ClientPort, w => w.WriteDatagram_ServerDisconnect(101));
            Assert.That(RunUntil(() => Players().SequenceEqual(new[] { "Bob" })), "a member drops the leaver");

            // Far is added before leaving, so the lobby shown afterwards proves the list was
            // fetched again.
            Set("insert", "Far", "127.0.0.2", "127.0.0.2", 3001);
            scene.lobbyRoom.Exit();
            Idle();
            Expect(server, w => w.WriteDatagram_ClientDisconnect());
            Assert.That(Held(3000), Is.False, "the client's socket is closed");
            Assert.That(scene.lobbyRoom.gameObject.activeSelf, Is.False);
            Assert.That(Entries(), Is.EqualTo(new[] { "Den", "Far" }));
        }
    }

    [Test]
    public void TheHostsIDSendsAMemberBackToTheLobby() {
        using (UdpClient server = Peer("127.0.0.1", 3001)) {
            Join("127.0.0.1", "127.0.0.1", 3001, server);
            // The no-argument ServerDisconnect, which the test name ties to the host's ID, makes
            // the member answer with its own goodbye and leave the room.
            Send(server, ClientPort, w => w.WriteDatagram_ServerDisconnect());
            Expect(server, w => w.WriteDatagram_ClientDisconnect());
            Assert.That(scene.lobbyRoom.gameObject.activeSelf, Is.False);
        }
    }

    [Test]
    public void ClosingTheRoomDeletesItTellsEveryMemberAndClosesTheSocket() {
        Host("Den");
        using (UdpClient ann = Peer("127.0.0.1", 0), ben = Peer("127.0.0.1", 0)) {
            Hello(ann, "Ann");
            Expect(ann, w => w.WriteDatagram_ServerConnectionMessage(100, "Hank"));
            Hello(ben, "Ben");
            Expect(ann, w => w.WriteDatagram_ServerConnectionMessage(102, "Ben"));
            scene.lobbyRoom.Exit();
            Send(ben, ServerPort, w => w.WriteDatagram_ClientDisconnect()); // a member leaves as the room closes
            Idle();
            // Ann hears of Ben's leaving first, then of the room closing, as a ServerDisconnect
            // with no argument.
            Expect(ann, w => w.WriteDatagram_ServerDisconnect(102));
            Expect(ann, w => w.WriteDatagram_ServerDisconnect());
            Assert.That(Rows(), Is.EqualTo("0"));
            // The cast uses Object's implicit bool, so a destroyed handler reads as false.
            Assert.That((bool)NetworkHandler.Instance, Is.False);
            Assert.That(Held(3001), Is.False, "the server's socket is closed");
        }
    }

    [Test]
    public void MessageScreenShowsEachMessageAboveTheEarlierOnesAndSends() {
        // This line was logged while BuildScene ran the first frames.
        Assert.That(log.ToString().Split('\n'), Has.Member("127.0.0.1"), "the public IP is logged");
        using (UdpClient peer = Peer("127.0.0.1", 0)) {
            scene.networkTest.myPortInput.text = "4100";
            scene.networkTest.StartListening();
            var screen = new IPEndPoint(IPAddress.Loopback, 4100);
            Send(peer, screen, w => w.Write("hello"));
            Assert.That(RunUntil(() => scene.networkTest.messageBoard.text == "[] hello\n"));
            Send(peer, screen, w => w.Write("again"));
            Assert.That(RunUntil(() => scene.networkTest.messageBoard.text == "[] again\n[] hello\n"));

            scene.networkTest.ipInput.text = "127.0.0.1";
            // The reply goes to the port the system chose for the peer.
            scene.networkTest.portInput.text = ((IPEndPoint)peer.Client.LocalEndPoint).Port.ToString();
            scene.networkTest.messageInput.text = "back";
            scene.networkTest.SendMessage();
            Expect(peer, w => w.Write("back"));
        }
    }

    [Test]
    public void ToggleFlipsOnClickAndHovers() {
        CustomToggle toggle = scene.toggle;
        // The handlers are given null event data, which they accept.
        Assert.That((toggle.targetText.text, toggle.targetGraphic.color), Is.EqualTo(("Off", toggle.offColor)));
        ((IPointerClickHandler)toggle).OnPointerClick(null);
        Assert.That((toggle.isOn, toggle.targetText.text, toggle.targetGraphic.color), Is.EqualTo((true, "On", toggle.onColor)));
        toggle.OnPointerEnter(null);
        Assert.That(toggle.targetGraphic.color, Is.EqualTo(toggle.hoverOnColor));
        toggle.OnPointerExit(null);
        Assert.That(toggle.targetGraphic.color, Is.EqualTo(toggle.onColor));
        ((IPointerClickHandler)toggle).OnPointerClick(null);
        toggle.OnPointerEnter(null);
        Assert.That((toggle.isOn, toggle.targetText.text, toggle.targetGraphic.color), Is.EqualTo((false, "Off", toggle.hoverOffColor)));
    }

    [Test]
    public void LoadingScreenStartsHiddenShowsHidesAndStaysOne() {
        GameObject loadingScreen = scene.loadingScreen.gameObject;
        Assert.That(loadingScreen.activeSelf, Is.False);
        LoadingScreen.Show();
        Assert.That(loadingScreen.activeSelf, Is.True);
        LoadingScreen.Hide();
        Assert.That(loadingScreen.activeSelf, Is.False);
        // A second loading screen is gone after one frame, so only one survives.
        LoadingScreen second = new GameObject("LoadingScreen").AddComponent<LoadingScreen>();
        Frames.Run();
        Assert.That((bool)second, Is.False);
    }

    [Test]
    public void WireFormatReadsBackInOrderAndLogsPastTheEnd() {
        // Values read back in the order they were written; a connection message reads as an int32
        // 1, then the ID and the name, leaving 0 bytes.
        var reader = new NetworkReader(Datagram(w => {
            w.Write(7);
            w.Write(1.5f);
            w.Write("héllo");
            w.Write(new Vector3(1, 2, 3));
            w.WriteDatagram_ServerConnectionMessage(101, "Ann");
        }));
        Assert.That((reader.ReadInt32(), reader.ReadFloat(), reader.ReadString(), reader.ReadVector3()), Is.EqualTo((7, 1.5f, "héllo", new Vector3(1, 2, 3))));
        Assert.That((reader.ReadInt32(), reader.ReadInt32(), reader.ReadString(), reader.Length), Is.EqualTo((1, 101, "Ann", 0)));
        // Writing a char and a string must give exactly these bytes, so any change to the encoding
        // breaks this line.
        Assert.That(Datagram(w => { w.Write('é'); w.Write("é"); }), Is.EqualTo(new byte[] { 0xE9, 0, 2, 0, 0, 0, 0xC3, 0xA9 }));
        // Reading past the end logs "Out of bytes!" and does not throw.
        reader.ReadInt32();
        StringAssert.Contains("Out of bytes!", log.ToString());
        Assert.That(new NetworkReader(Datagram(w => w.Write(-1))).ReadString(), Is.Empty, "a bad length reads what is left");
    }

    [Test]
    public void MovementDatagramMovesAnotherObjectToThePackedPosition() {
        NetworkObject moved = new GameObject("Moved").AddComponent<NetworkObject>(), other = new GameObject("Other").AddComponent<NetworkObject>();
        moved.transform.position = new Vector3(1, 2, 3);
        var writer = new NetworkWriter();
        MovementDatagram.Pack(moved, writer);
        MovementDatagram.Unpack(other, new NetworkReader(writer.AsArray()));
        Assert.That(other.transform.position, Is.EqualTo(new Vector3(1, 2, 3)));
    }

    [Test]
    public void ClientRegistryKeepsTheClientUnderItsEndpoint() {
        new GameObject("ClientManager").AddComponent<ClientManager>();
        Client client = new GameObject("Client").AddComponent<Client>();
        ClientManager.AddClient(ClientPort, client);
        Assert.That(ClientManager.Clients[ClientPort], Is.SameAs(client));
    }

    [Test]
    public void PlayerControllerGivesItsNetworkIDBack() {
        PlayerController.Init(7);
        Assert.That(PlayerController.NetworkID, Is.EqualTo(7));
    }
}
