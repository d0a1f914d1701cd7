// The host's part: sets up the game as it starts, loads the plugin as BepInEx would, and plays from typed commands.
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoRelics.Example
{
    public static class Host
    {
        /// <summary>
        /// Id given to the local avatar and used as the target of the award command; the tests use
        /// it for the local player too.
        /// </summary>
        public const string LocalId = "76561198000000001";

        /// <summary>
        /// Sets the game up once, then runs each input line as a command until standard input ends.
        /// </summary>
        public static void Main()
        {
            Start();
            for (string line; (line = Console.ReadLine()) != null;)
            {
                // Echoing piped input puts each command ahead of its output, so a transcript reads
                // like an interactive session.
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                Run(line);
            }
        }

        /// <summary>
        /// Kept objects survive scene loads in the Unity stub, so everything built here outlives
        /// level changes. Each AddComponent runs Awake at once, so the managers' static instances
        /// and PlayerAvatar.instance are set before the plugin component is added last and
        /// awakened.
        /// </summary>
        public static void Start()
        {
            GameObject game = Keep("GameManager");
            game.AddComponent<RunManager>();
            game.AddComponent<StatsManager>();
            game.AddComponent<PunManager>();
            Keep("Main Camera").AddComponent<Camera>();
            PlayerAvatar.instance = Avatar(1, LocalId, "You");
            Keep("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>
        /// Runs one command line, then prints and clears every event queued for the room's players.
        /// </summary>
        public static void Run(string line)
        {
            // Empty entries are dropped, so extra spaces are harmless and a blank line returns
            // before any events are shown.
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            try
            {
                // Missing arguments, bad numbers and failed lookups all throw and are reported
                // here; anything a command changed before it threw stays changed.
                if (!Command(a)) Console.WriteLine("unknown command: " + a[0]);
            }
            catch (Exception e) { Console.WriteLine("malformed command: " + line + " (" + e.Message + ")"); }
            // Events for the local actor go to PhotonNetwork.NetworkingClient instead, so only
            // remote players' queues are printed; clearing them means each event is printed once.
            if (!PhotonNetwork.InRoom) return;
            foreach (Player p in PhotonNetwork.CurrentRoom.Players.Values)
            {
                foreach (EventData e in p.Received) Console.WriteLine("player " + p.ActorNumber + " received event " + e.Code + " from " + e.Sender + ": " + string.Join(" ", (object[])e.CustomData));
                p.Received.Clear();
            }
        }

        /// <summary>
        /// Returns false only for an unknown verb; arguments are read by position, as in "valuable
        /// a 0 0 5" (name, then x y z).
        /// </summary>
        private static bool Command(string[] a)
        {
            RunManager run = RunManager.instance;
            StatsManager stats = StatsManager.instance;
            switch (a[0])
            {
                case "next":
                case "fail":
                    // "next" passes (true, false) and "fail" passes (false, true); in the stub a
                    // failure goes back to Lobby Menu, and otherwise the order is Lobby Menu,
                    // Level, Shop, Lobby, Level.
                    run.ChangeLevel(a[0] == "next", a[0] == "fail");
                    Console.WriteLine("level: " + run.levelCurrent);
                    break;
                // The valuable is not kept, so the next level change destroys it.
                case "valuable":
                    GameObject v = new GameObject(a[1]);
                    v.transform.position = Vector(a, 2);
                    v.AddComponent<ValuableObject>();
                    v.AddComponent<RoomVolumeCheck>();
                    v.AddComponent<PhotonView>();
                    v.AddComponent<MeshRenderer>();
                    break;
                // A level change clears this flag, so "gen" must come after "next".
                case "gen": run.levelGenDone = true; break;
                case "wait":
                    // Time advances in quarter-second frames, rounded up: "wait 4" runs 16 frames,
                    // and "wait 1.1" runs 5, which moves time on by 1.25 seconds.
                    for (int i = (int)Math.Ceiling(float.Parse(a[1]) / 0.25f); i > 0; i--) Engine.Frame(0.25f);
                    break;
                // Finds the check by its object's name; First throws when nothing matches, and Run
                // reports that as malformed.
                case "truck": Object.FindObjectsByType<RoomVolumeCheck>(FindObjectsSortMode.None).First(r => r.name == a[1]).inTruck = true; break;
                case "camera": Camera.main.transform.position = Vector(a, 1); break;
                case "key":
                    // The key counts as down during the next frame only, so Frame runs at once to
                    // let Update and OnGUI see it.
                    Input.Press(Enum.Parse<KeyCode>(a[1]));
                    Engine.Frame(0.25f);
                    break;
                case "look":
                    // GUI.Lines holds what OnGUI drew in the last frame, so "look" shows it
                    // without running another frame.
                    GUI.Lines.ForEach(Console.WriteLine);
                    foreach (Light l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                        Console.WriteLine("Light " + l.name + " on " + l.transform.parent?.name + " at " + l.transform.position + " " + l.type + " " + l.color + " range " + l.range);
                    break;
                case "stats":
                    foreach (var d in stats.dictionaryOfDictionaries) foreach (var e in d.Value) Console.WriteLine(d.Key + " " + e.Key + " " + e.Value);
                    Console.WriteLine("live: " + string.Join(" ", PlayerAvatar.instance.live));
                    break;
                case "save": stats.SaveGame(a[1]); break;
                case "load": stats.LoadGame(a[1]); break;
                case "reset": stats.ResetAllStats(); break;
                case "room":
                    // Replaces any current room; the local player is always actor 1, and the
                    // optional third word picks the master, 1 by default.
                    PhotonNetwork.LocalPlayer = new Player { ActorNumber = 1, NickName = "You" };
                    PhotonNetwork.CurrentRoom = new Room { Name = a[1] };
                    PhotonNetwork.CurrentRoom.Players[1] = PhotonNetwork.LocalPlayer;
                    Master(a.Length > 2 ? int.Parse(a[2]) : 1);
                    break;
                case "player":
                    Player p = Remote(int.Parse(a[1]));
                    p.NickName = a[3];
                    // Levels are padded with zeros and cut to six: "player 2 id Bob 0 3" gives
                    // 0,3,0,0,0,0 and the property value "id,0,3,0,0,0,0,63".
                    int[] levels = a.Skip(4).Select(int.Parse).Concat(new int[6]).Take(6).ToArray();
                    p.SetCustomProperties(new Hashtable { { "den.relics.skills.v2", a[2] + "," + string.Join(",", levels) + ",63" } });
                    // The avatar's PhotonView is owned by this actor, so PhotonView.Owner resolves
                    // to this Player.
                    Avatar(p.ActorNumber, a[2], a[3]);
                    break;
                case "master": Master(int.Parse(a[1])); break;
                case "award":
                    // An award addressed to the local id with the given level and a fresh receipt,
                    // sent as though by the current master; Joined throws when there is no room.
                    object[] award = { "den.relics.award.v2", LocalId, int.Parse(a[1]), Guid.NewGuid().ToString("N") };
                    // Actor 1 is the local player, so Deliver hands the event to
                    // NetworkingClient.EventReceived and not to a queue.
                    PhotonNetwork.Deliver(new EventData { Code = 185, Sender = Joined().MasterClientId, CustomData = award }, 1);
                    break;
                case "leave":
                    // Other avatars are kept objects, so they must be destroyed explicitly; the
                    // local avatar and LocalPlayer remain.
                    foreach (PlayerAvatar x in SemiFunc.PlayerGetAll()) if (x != PlayerAvatar.instance) Object.Destroy(x.gameObject);
                    PhotonNetwork.CurrentRoom = null;
                    break;
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// Marks the new object to survive scene loads.
        /// </summary>
        private static GameObject Keep(string name)
        {
            GameObject g = new GameObject(name);
            Object.DontDestroyOnLoad(g);
            return g;
        }
        /// <summary>
        /// Builds a kept avatar whose PhotonView is owned by the given actor; it does not add a
        /// Player to the room.
        /// </summary>
        private static PlayerAvatar Avatar(int actor, string id, string name)
        {
            GameObject g = Keep(name);
            g.AddComponent<PhotonView>().OwnerActorNr = actor;
            PlayerAvatar a = g.AddComponent<PlayerAvatar>();
            a.steamID = id;
            a.playerName = name;
            return a;
        }
        /// <summary>
        /// Reads three numbers starting at index i.
        /// </summary>
        private static Vector3 Vector(string[] a, int i) => new Vector3(float.Parse(a[i]), float.Parse(a[i + 1]), float.Parse(a[i + 2]));
        private static Player Remote(int actor)
        {
            Room room = Joined();
            // A new actor gets a bare Player added to the room; a known one is returned unchanged.
            if (!room.Players.TryGetValue(actor, out Player p)) room.Players[actor] = p = new Player { ActorNumber = actor };
            return p;
        }
        private static Room Joined() => PhotonNetwork.CurrentRoom ?? throw new InvalidOperationException("not in a room");
        /// <summary>
        /// Creates the actor if needed, so any number can become master; throws outside a room.
        /// </summary>
        private static void Master(int actor) => PhotonNetwork.CurrentRoom.MasterClientId = Remote(actor).ActorNumber;
    }
}
