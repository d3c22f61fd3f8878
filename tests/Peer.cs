// Test helper: one side of a session in a process of its own, on the stand-ins, as a game would run
// it. The test starts this assembly (or the example) as a child process with Peer.Start; the child
// reads commands from its standard input, runs each on its main thread between frames and prints one
// line for each event it sees.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Steamworks;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HawkNetworking.Tests
{
    /// <summary>
    /// Owns one child process and everything it has printed: tests drive it with Do, wait with
    /// Expect and inspect with Lines, while the same class's static Main is the child's entry
    /// point.
    /// </summary>
    public sealed class Peer : IDisposable
    {
        /// <summary>
        /// Directory of this test assembly; both executables are started from it.
        /// </summary>
        static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(Peer).Assembly.CodeBase).LocalPath);

        readonly Process process;
        /// <summary>
        /// Every line from the child's standard output and standard error, in arrival order. It is
        /// also the monitor that Add pulses and Expect waits on, so every access takes its lock.
        /// </summary>
        readonly List<string> lines = new List<string>();

        /// <summary>
        /// Starts the executable under mono with all three streams redirected. The lobby folder,
        /// the peer's name and the P2P timeout reach the child as environment variables, and args
        /// goes on its command line.
        /// </summary>
        Peer(string exe, string lobbies, string name, string args, string timeout)
        {
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(Folder, exe)}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["STEAM_STANDIN_LOBBIES"] = lobbies;
            info.EnvironmentVariables["STEAM_STANDIN_NAME"] = name;
            info.EnvironmentVariables["STEAM_STANDIN_P2P_TIMEOUT"] = timeout;
            process = Process.Start(info);
            // Threads of their own: Mono's asynchronous reads wait for pool threads, which many peers use up.
            foreach (var reader in new[] { process.StandardOutput, process.StandardError })
            {
                new Thread(() =>
                {
                    string line;
                    // Ends when the child closes the stream; lines from stdout and stderr
                    // interleave in one list.
                    while ((line = reader.ReadLine()) != null)
                    {
                        Add(line);
                    }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>A peer taking commands; every peer of one test shares its lobby folder.</summary>
        public static Peer Start(string lobbies, string name, string p2pTimeout = "10") => new Peer("HawkNetworking.Tests.exe", lobbies, name, "", p2pTimeout);

        /// <summary>
        /// Starts the example program instead, with its own arguments and a P2P timeout of ten.
        /// </summary>
        public static Peer Example(string lobbies, string name, string args) => new Peer("Example.exe", lobbies, name, args, "10");

        /// <summary>
        /// Makes a new path under the temp folder on each call, named from a GUID without dashes,
        /// so separate tests don't share lobbies; nothing here creates the folder.
        /// </summary>
        public static string NewLobbyFolder() => Path.Combine(Path.GetTempPath(), "hawk-tests-" + Guid.NewGuid().ToString("N"));

        public int Id => process.Id;

        /// <summary>
        /// Appends under the lock and wakes every waiting Expect, so each one re-checks its match.
        /// </summary>
        void Add(string line)
        {
            lock (lines)
            {
                lines.Add(line);
                Monitor.PulseAll(lines);
            }
        }

        /// <summary>Sends a command and waits until the peer has run it.</summary>
        public Peer Do(string command)
        {
            // Counts the echoes of this exact command already printed, so a repeated command waits
            // for a new echo rather than returning on an old one.
            int count = Lines("> " + command).Count(x => x == "> " + command);
            process.StandardInput.WriteLine(command);
            // The child prints the echo only after running every part, even when a part failed, so
            // returning means the command has run.
            Expect("> " + command, count + 1);
            return this;
        }

        /// <summary>Waits for the count-th line starting with text and returns it.</summary>
        public string Expect(string text, int count = 1, double seconds = 20)
        {
            // The deadline is fixed once, and each wake-up waits only for the time that is left.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (lines)
            {
                while (true)
                {
                    // Searches the whole history each time, so count 2 means the second matching
                    // line since the start, not the next one; lines already returned can match
                    // again.
                    var found = lines.Where(x => x.StartsWith(text)).Skip(count - 1).FirstOrDefault();
                    if (found != null)
                    {
                        return found;
                    }
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        // Fails the test and includes all output, showing what the child did print
                        // and whether it has exited.
                        throw new Xunit.Sdk.XunitException($"No line '{text}' (#{count}) from process {process.Id} (exited: {process.HasExited}) in:\n" + string.Join("\n", lines));
                    }
                    // Releases the lock while waiting, so the reader threads can add lines, and
                    // wakes early on each PulseAll.
                    Monitor.Wait(lines, left);
                }
            }
        }

        /// <summary>Lines starting with text, after waiting the given seconds.</summary>
        public string[] Lines(string text, double seconds = 0)
        {
            // Sleeps without holding the lock, so output keeps arriving, then returns a snapshot;
            // with the default of zero it reads only what is there now.
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            lock (lines)
            {
                return lines.Where(x => x.StartsWith(text)).ToArray();
            }
        }

        /// <summary>
        /// Sends the named signal through the kill command and waits for kill itself to finish, not
        /// for the child.
        /// </summary>
        public void Signal(string signal) => Process.Start("kill", $"-{signal} {process.Id}").WaitForExit();

        /// <summary>
        /// Converts seconds to milliseconds; returns false if the child is still running when the
        /// time is up.
        /// </summary>
        public bool WaitForExit(double seconds) => process.WaitForExit((int)(seconds * 1000));

        public void Dispose()
        {
            // An InvalidOperationException from these process calls is caught, so disposal does
            // not throw it.
            try
            {
                // Closing standard input makes the child's reader reach end of input and queue
                // quit, so the child leaves its loop and shuts down.
                process.StandardInput.Close();
                // The child gets five seconds to exit cleanly before it is killed.
                if (!process.WaitForExit(5000))
                {
                    process.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        // ---- The child process ----

        const string BallGuid = "2b0e6f3c-91a4-4d57-8c1e-5f3a7b9d2e10";
        /// <summary>
        /// No prefab exists for this GUID until "asset make late" creates one, so loads of it can
        /// be tried both before and after the asset exists.
        /// </summary>
        const string LateGuid = "7c4d2a19-5e83-4b6f-a0d7-3e9b1c8f6a25";
        /// <summary>
        /// The stdin thread fills this queue and the main loop drains it, one command line per
        /// frame.
        /// </summary>
        static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        static HawkNetworkManager manager;
        static AssetReference ballReference;
        static GameObject ball;
        static string hostName;
        /// <summary>
        /// Loop iterations so far; perframe and mainthread print it to show which frame their work
        /// ran in.
        /// </summary>
        static int frame;
        /// <summary>
        /// Set by join; once the peer is connected it is cleared for good.
        /// </summary>
        static bool joining;
        /// <summary>
        /// Words of the command that each repeats every frame; null until each is used.
        /// </summary>
        static string[] eachFrame;
        static Thread mainThread;
        static readonly AssetReference lateReference = new AssetReference(LateGuid);

        /// <summary>
        /// True only on the thread that runs Main's loop, which is recorded before any other thread
        /// starts.
        /// </summary>
        static bool IsMain => Thread.CurrentThread == mainThread;

        public static int Main(string[] args)
        {
            mainThread = Thread.CurrentThread;
            // Builds the Ball prefab under BallGuid and sets TestBehaviour's serialized assetID to
            // the same GUID, so the prefab and its reference agree.
            ball = Engine.CreatePrefab(BallGuid, "Ball");
            Engine.SetSerializedField(ball.AddComponent<TestBehaviour>(), "assetID", BallGuid);
            ball.AddComponent<TestSubBehaviour>();
            // Two scenes for the load and unload commands, each built by its callback: Arena with
            // crates at x=1 and x=2, Extra with a lamp.
            Engine.AddScene("Scenes/Arena", () =>
            {
                new GameObject("Crate A").AddComponent<TestBehaviour>().transform.position = new Vector3(1f, 0f, 0f);
                new GameObject("Crate B").AddComponent<TestBehaviour>().transform.position = new Vector3(2f, 0f, 0f);
            });
            Engine.AddScene("Scenes/Extra", () => new GameObject("Lamp").AddComponent<TestBehaviour>());

            SteamClient.Init(480);
            manager = HawkNetworkManager.DefaultInstance;
            ballReference = new AssetReference(BallGuid);
            // Registered before any command runs, so spawns by GUID or by asset reference can find
            // the ball.
            manager.RegisterPrefab(ballReference);
            // Handlers are attached before any command runs, so no event is missed.
            Watch();

            // Reads stdin on its own thread so the loop never blocks on input; end of input queues
            // quit.
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    commands.Enqueue(line);
                }
                commands.Enqueue("quit");
            }) { IsBackground = true }.Start();

            // The child stops by itself after two minutes even if quit never arrives.
            var deadline = DateTime.UtcNow.AddMinutes(2);
            while (DateTime.UtcNow < deadline)
            {
                // Takes at most one command line per frame, and all of that line's parts share the
                // frame.
                if (commands.TryDequeue(out var command))
                {
                    if (command == "quit")
                    {
                        break;
                    }
                    try
                    {
                        // "a; b" runs both in the same frame.
                        foreach (var part in command.Split(new[] { "; " }, StringSplitOptions.None))
                        {
                            Run(part.Split(' '));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing part is printed and skips the rest of that line's parts, but
                        // the echo below still follows it.
                        Console.WriteLine("command failed: " + ex);
                    }
                    Console.WriteLine("> " + command);
                }
                // Joining asks for the lobbies each second until connected once.
                joining &= !manager.IsConnected();
                // With a sleep of at least 10 ms per frame, frames 0, 100, 200 and so on are at
                // least a second apart.
                if (joining && frame % 100 == 0)
                {
                    manager.RequestLobbies();
                }
                // Runs after this frame's command as a single command; it is not split on "; ".
                if (eachFrame != null)
                {
                    Run(eachFrame);
                }
                // Each frame runs the Steam callbacks, then one engine frame, then advances the
                // counter and pauses for 10 ms.
                SteamClient.RunCallbacks();
                Engine.RunFrame();
                frame++;
                Thread.Sleep(10);
            }
            // The application quits before Steam shuts down.
            Application.Quit();
            SteamClient.Shutdown();
            return 0;
        }

        /// <summary>
        /// A client prints its host as "host"; the server prints connection names, so its own
        /// messages show its own name.
        /// </summary>
        static string NameOf(HawkConnection connection) => connection.IsHost && !manager.IsServer() ? "host" : connection.Name;

        static void Watch()
        {
            // When its server is created, the host takes the name from the host command; joining
            // clients look for that name in lobby lists.
            manager.onServerCreated += () =>
            {
                Console.WriteLine("server created");
                if (hostName != null)
                {
                    manager.SetServerName(hostName);
                }
            };
            manager.onServerBindFailed += () => Console.WriteLine("server bind failed");
            manager.onConnect += () => Console.WriteLine("connected");
            manager.onDisconnect += () => Console.WriteLine("disconnected");
            manager.onPlayerAccepted += x => Console.WriteLine("accepted " + x.Name);
            manager.onPlayerDisconnected += x => Console.WriteLine("player left " + x.Name);
            manager.onKicked += x => Console.WriteLine("kicked " + x);
            manager.onServerKickPlayer += (x, reason) => Console.WriteLine($"server kicked {x.Name} {reason}");
            // Decodes the payload as UTF-8 from the segment's own offset and count, not from the
            // whole array.
            manager.onMessageRecieved += (sender, id, data) => Console.WriteLine($"message {id} {Encoding.UTF8.GetString(data.Array, data.Offset, data.Count)} from {NameOf(sender)}");
            manager.onPing += x => Console.WriteLine("ping " + x);
            manager.onErrorOccured += (error, text) => Console.WriteLine($"error {error} {text}");
            manager.onTimedOut += x => Console.WriteLine("timed out " + x);
            manager.onFailedToConnect += x => Console.WriteLine("failed to connect " + x);
            manager.onActiveSceneChangingStarted += () => Console.WriteLine("scene changing started");
            manager.onActiveSceneChangingFinished += () => Console.WriteLine("scene changing finished");
            manager.onPlayerLoadedScene += (x, scene) => Console.WriteLine($"player {x.Name} loaded {scene.GetPath()}");
            manager.onPlayerUnloadedScene += (x, scene) => Console.WriteLine($"player {x.Name} unloaded {scene.GetPath()}");
            HawkSceneManager.onSceneLoaded += x => Console.WriteLine("scene loaded " + x.GetPath());
            HawkSceneManager.onSceneUnloaded += (x, path) => Console.WriteLine("scene unloaded " + path);
            // Prints every lobby; a client whose join name matches a lobby's name joins that
            // lobby, and a server never does.
            manager.onLobbiesUpdated += lobbies =>
            {
                foreach (var lobby in lobbies)
                {
                    Console.WriteLine($"lobby {lobby.GetLobbyName()} version={lobby.GetLobbyVersion()} players={lobby.GetPlayerCount()}/{lobby.GetMaxPlayerCount()}");
                    if (lobby.GetLobbyName() == hostName && !manager.IsServer())
                    {
                        lobby.Join();
                    }
                }
            };
        }

        /// <summary>
        /// Looks up a player by exact name in the manager's player list.
        /// </summary>
        static HawkConnection Player(string name) => manager.GetPlayers().Find(x => x.Name == name);

        /// <summary>
        /// Network ids are parsed as uint; text that is not a number throws, and Main prints that
        /// as a failed command.
        /// </summary>
        static HawkNetworkObject Object(string id) => manager.FindNetworkObject(uint.Parse(id));

        /// <summary>
        /// Runs one command given as words, with c[0] as the verb; an unknown verb does nothing but
        /// still gets its echo.
        /// </summary>
        static void Run(string[] c)
        {
            string rest = string.Join(" ", c.Skip(2));
            switch (c[0])
            {
                case "host":
                    hostName = c[1];
                    // The player limit comes from the third word and is 4 when that word is
                    // absent.
                    manager.HostServer(c.Length > 2 ? int.Parse(c[2]) : 4);
                    break;
                case "join":
                    hostName = c[1];
                    // Only records the request; Main asks for lobbies and the lobby handler does
                    // the joining.
                    joining = true;
                    break;
                case "each":
                    // each COMMAND: runs the command every frame, as a game sends its state
                    eachFrame = c.Skip(1).ToArray();
                    break;
                case "list":
                    manager.RequestLobbies();
                    break;
                case "offline":
                    manager.Offline();
                    break;
                case "version":
                    manager.SetServerVersion(c[1]);
                    break;
                case "auth":
                    manager.SetAuthenticator(new TestAuthenticator(c[1]));
                    break;
                case "send":
                    // send ID reliable|unreliable server|others|all|NAME TEXT
                    var method = c[2] == "reliable" ? HawkDeliveryMethod.Reliable : HawkDeliveryMethod.Unreliable;
                    // The text is every word from the fifth on: "send 101 reliable server up"
                    // sends "up" with id 101 to the server.
                    var payload = new ArraySegment<byte>(Encoding.UTF8.GetBytes(string.Join(" ", c.Skip(4))));
                    // The id must fit in a byte, 0 to 255; anything else throws.
                    byte id = byte.Parse(c[1]);
                    switch (c[3])
                    {
                        case "server": manager.HawkSendMessageServer(method, id, payload); break;
                        case "others": manager.HawkSendMessageOthers(method, id, payload); break;
                        case "all": manager.HawkSendMessageAll(method, id, payload); break;
                        // Any other fourth word is taken as a player name.
                        default: manager.HawkSendMessage(method, id, payload, Player(c[3])); break;
                    }
                    break;
                case "info":
                    Console.WriteLine($"info max={manager.GetServerInformation().maxPlayers}");
                    break;
                case "stats":
                    // The tests' Counts reads this format back, in this order.
                    Console.WriteLine($"stats sent={manager.GetTotalReliablePacketsSent()}/{manager.GetTotalUnreliablePacketsSent()} batched={manager.GetTotalReliablePacketsBatched()}/{manager.GetTotalUnreliablePacketsBatched()} bytes={manager.GetTotalSendBytes()}/{manager.GetTotalRecievedBytes()}");
                    break;
                case "spawn":
                    // spawn object|guid|asset OWNER
                    var owner = c[2] == "me" ? null : Player(c[2]);
                    // Prints the new object's network id, or nothing after the prefix when no
                    // behaviour comes back.
                    Action<HawkNetworkBehaviour> done = x => Console.WriteLine("spawn done " + x?.networkObject.GetNetworkID());
                    // Spawns the same ball from its GameObject, from its GUID or from its
                    // AssetReference.
                    if (c[1] == "object")
                    {
                        manager.InstantiateNetworkPrefab(ball, done, owner: owner);
                    }
                    else if (c[1] == "guid")
                    {
                        manager.InstantiateNetworkPrefab(Guid.Parse(BallGuid), done, owner: owner);
                    }
                    else
                    {
                        manager.InstantiateNetworkPrefab(ballReference, done, owner: owner);
                    }
                    break;
                case "local":
                    // Spawns the ball outside the network and reports its name, whether it is
                    // initialized and whether it got a network object.
                    manager.InstantiateNonNetworkedPrefab(Guid.Parse(BallGuid), x => Console.WriteLine($"local spawned {x.name} initialized={x.IsInitialized()} networked={x.networkObject != null}"));
                    break;
                case "rpc":
                case "subrpc":
                    // rpc ID TARGET TEXT, TARGET: all|others|server|owner|allbuffered|othersbuffered|unreliable|NAME
                    var networkObject = Object(c[1]);
                    // rpc uses TestBehaviour's RPC and subrpc uses TestSubBehaviour's, both looked
                    // up on the object's behaviour.
                    byte rpc = c[0] == "rpc" ? networkObject.GetNetworkBehaviour().GetComponent<TestBehaviour>().sayRpc : networkObject.GetNetworkBehaviour().GetComponent<TestSubBehaviour>().subRpc;
                    string text = string.Join(" ", c.Skip(3));
                    // Enum names win, with case ignored, so a word such as owner or allbuffered is
                    // taken as a target; unreliable is tried next, and any other word is a player
                    // name.
                    if (Enum.TryParse(c[2], true, out RPCRecievers recievers))
                    {
                        networkObject.SendRPC(rpc, recievers, text);
                    }
                    else if (c[2] == "unreliable")
                    {
                        // Unreliable RPCs always go to all peers.
                        networkObject.SendRPCUnreliable(rpc, RPCRecievers.All, text);
                    }
                    else
                    {
                        networkObject.SendRPC(rpc, Player(c[2]), text);
                    }
                    break;
                case "clearbuffered":
                    // Clears only the buffered calls of TestBehaviour's RPC.
                    Object(c[1]).ClearBuffered(Object(c[1]).GetNetworkBehaviour().GetComponent<TestBehaviour>().sayRpc);
                    break;
                case "assign":
                    Object(c[1]).AssignOwnership(Player(c[2]));
                    break;
                case "take":
                    Object(c[1]).TakeOwnership();
                    break;
                case "destroy":
                    // An optional third word is the destroy delay in seconds.
                    if (c.Length > 2)
                    {
                        Object(c[1]).Destroy(float.Parse(c[2]));
                    }
                    else
                    {
                        Object(c[1]).Destroy();
                    }
                    break;
                case "destroybatch":
                    // Every word after the verb is an id, and all those objects go in one batch.
                    manager.DestroyNetworkObjectBatch(c.Skip(1).Select(Object).ToList(), true);
                    break;
                case "load":
                    // load PATH [additive] [addressables]
                    HawkSceneManager.LoadSceneAsync(new LoadUnloadSceneData(c[1], c.Contains("addressables"), c.Contains("additive") ? UnityEngine.SceneManagement.LoadSceneMode.Additive : UnityEngine.SceneManagement.LoadSceneMode.Single));
                    break;
                case "unload":
                    HawkSceneManager.UnloadSceneAsync(new LoadUnloadSceneData(c[1], c.Contains("addressables")));
                    break;
                case "kick":
                    // The reason is given as a number.
                    manager.DisconnectPlayer(Player(c[1]), int.Parse(c[2]));
                    break;
                case "kickall":
                    manager.DisconnectAll();
                    break;
                case "disconnect":
                    manager.Disconnect();
                    break;
                case "lock":
                    manager.LockJoinable(manager);
                    break;
                case "joinable":
                    // bool.Parse accepts only true or false, with case ignored.
                    manager.SetJoinable(bool.Parse(c[1]));
                    break;
                case "public":
                    // The word must match a HawkPublicType member name exactly.
                    manager.SetPublicType((HawkPublicType)Enum.Parse(typeof(HawkPublicType), c[1]));
                    break;
                case "ping":
                    manager.Ping();
                    break;
                case "timestep":
                    Console.WriteLine("timestep " + manager.GetTimestep());
                    break;
                case "timescale":
                    // Sets Unity's global time scale.
                    Time.timeScale = float.Parse(c[1]);
                    break;
                case "perframe":
                    // Each action prints the frame it ran in.
                    for (int i = 0; i < int.Parse(c[1]); i++)
                    {
                        // Copies the loop counter so each action keeps its own index.
                        int n = i;
                        PerFrameManager.Run(() => Console.WriteLine($"perframe {n} frame={frame}"));
                    }
                    break;
                case "mainthread":
                    // Queues from a worker thread, so the lines show whether the actions ran on
                    // the main thread; Join waits only for the queuing, not for the actions.
                    var worker = new Thread(() =>
                    {
                        MainThreadManager.Run(() => Console.WriteLine($"late main={IsMain} frame={frame}"), UpdateMode.LateFixedUpdate);
                        MainThreadManager.Run(() => Console.WriteLine($"fixed main={IsMain} frame={frame}"), UpdateMode.FixedUpdate);
                    });
                    worker.Start();
                    worker.Join();
                    break;
                case "serialize":
                    // serialize main|worker: the result is read back in the callback, on the thread named.
                    SerializerDeserializerThread.Instance.Serialize(new HawkPlayerInfoMessage { PlayerName = "Ann" }, data => Console.WriteLine($"serialized {data.Deserialize<HawkPlayerInfoMessage>().PlayerName} main={IsMain}"), c[1] == "main");
                    break;
                case "serializer":
                    // serializer twice: two copies, as a scene holding one loaded twice
                    new GameObject().AddComponent<SerializerDeserializerThread>();
                    new GameObject().AddComponent<SerializerDeserializerThread>();
                    break;
                case "deserialize":
                    // deserialize main|worker type|cached
                    // deserialize worker broken: no bytes, which can't be read
                    var bytes = c[2] == "broken" ? new ArraySegment<byte>(new byte[0]) : new HawkScenesDestroyObjects { sceneIndex = 7, uniqueSceneCodes = { 3, 4 } }.SerializeNonAlloc();
                    var cached = new HawkScenesDestroyObjects();
                    // same tells whether the callback got the cached instance back.
                    OnThreadDeserialized print = x => Console.WriteLine($"deserialized {((HawkScenesDestroyObjects)x).sceneIndex} {string.Join(",", ((HawkScenesDestroyObjects)x).uniqueSceneCodes)} same={x == cached} main={IsMain}");
                    if (c[2] == "cached")
                    {
                        // Reads into the existing object rather than creating a new one by type.
                        SerializerDeserializerThread.Instance.Deserialize(bytes, cached, print, c[1] == "main");
                    }
                    else
                    {
                        SerializerDeserializerThread.Instance.Deserialize(bytes, typeof(HawkScenesDestroyObjects), print, c[1] == "main");
                    }
                    break;
                case "asset":
                    // asset load|release|make [late]: shared loads of the registered ball's GUID, counted, or of
                    // a GUID that has no asset until "make late"
                    var reference = c.Length > 2 ? lateReference : ballReference;
                    if (c[1] == "load")
                    {
                        // Prints the loaded asset's name, empty if there is none, and whether the
                        // reference counts as loaded.
                        reference.LoadAssetAsync_Fix(x => Console.WriteLine($"asset {x?.name} loaded={reference.IsValid()}"));
                    }
                    else if (c[1] == "make")
                    {
                        Engine.CreatePrefab(LateGuid, "Late");
                    }
                    else
                    {
                        reference.ReleaseAssetAsync_Fix();
                        // Reports validity right after the release.
                        Console.WriteLine("asset released loaded=" + reference.IsValid());
                    }
                    break;
                case "prefabs":
                    // Counts the registered prefabs that carry a TestBehaviour.
                    Console.WriteLine("prefabs " + manager.GetNetworkPrefabs<TestBehaviour>().Length);
                    break;
            }
        }
    }

    /// <summary>Prints its network life: spawn, ownership, RPCs and destruction.</summary>
    public class TestBehaviour : HawkNetworkBehaviour
    {
        /// <summary>
        /// The RPC id returned by RegisterRPC; the rpc and clearbuffered commands use it.
        /// </summary>
        public byte sayRpc;

        /// <summary>
        /// The object's name and network id, with nothing after # while there is no network object.
        /// </summary>
        string Label => $"{name}#{networkObject?.GetNetworkID()}";

        protected override void RegisterRPCs(HawkNetworkObject networkObject)
        {
            // The sender shows as host when the call carries no sender.
            sayRpc = networkObject.RegisterRPC((reader, info) => Console.WriteLine($"rpc {Label} {reader.ReadString()} from {info.sender?.Name ?? "host"}"));
            // Prints the value each ownership change passes; the tests read True as gained and
            // False as lost.
            networkObject.ownershipChanged.AddCallback(x => Console.WriteLine($"owner {Label} {x}"));
        }

        protected override void NetworkPost(HawkNetworkObject networkObject)
        {
            // Prints whether this peer owns the object.
            Console.WriteLine($"object {Label} owner={networkObject.IsOwner()}");
        }

        protected override void OnDestroy()
        {
            // Printed before the base cleanup runs.
            Console.WriteLine("destroyed " + Label);
            base.OnDestroy();
        }
    }

    /// <summary>
    /// A sub-behaviour on the ball with its own RPC; it prints when it starts and each RPC it
    /// receives.
    /// </summary>
    public class TestSubBehaviour : HawkNetworkSubBehaviour
    {
        public byte subRpc;

        public override void RegisterRPCs(HawkNetworkObject networkObject)
        {
            // Prints the id from the behaviour's own networkObject field.
            subRpc = networkObject.RegisterRPC((reader, info) => Console.WriteLine($"sub rpc #{this.networkObject.GetNetworkID()} {reader.ReadString()}"));
        }

        public override void NetworkStart(HawkNetworkObject networkObject)
        {
            // Calls the base first, then prints the line the tests wait for as "sub start".
            base.NetworkStart(networkObject);
            Console.WriteLine("sub start #" + networkObject.GetNetworkID());
        }
    }

    /// <summary>The client answers the server's challenge with it XOR'ed with its key.</summary>
    class TestAuthenticator : IHawkAuthenticator
    {
        /// <summary>
        /// The key's UTF-8 bytes.
        /// </summary>
        readonly byte[] key;

        public TestAuthenticator(string key)
        {
            this.key = Encoding.UTF8.GetBytes(key);
        }

        /// <summary>
        /// XORs byte i with key byte i modulo the key length: key "ab" (0x61, 0x62) turns 01 02 03
        /// into 60 60 62.
        /// </summary>
        byte[] Mix(ArraySegment<byte> data) => data.Select((x, i) => (byte)(x ^ key[i % key.Length])).ToArray();

        public void ServerIssueChallenge(HawkNetworkManager networkManager, HawkConnection connection, Action<HawkConnection, ArraySegment<byte>> sendChallenge)
        {
            // The challenge is the 16 bytes of a new GUID.
            sendChallenge(connection, new ArraySegment<byte>(Guid.NewGuid().ToByteArray()));
        }

        public void ClientHandleChallenge(HawkNetworkManager networkManager, HawkConnection host, ArraySegment<byte> challenge, Action<ArraySegment<byte>> sendResponse)
        {
            // Answers with the challenge followed by its mix, so the response is twice the
            // challenge's length.
            sendResponse(new ArraySegment<byte>(challenge.Concat(Mix(challenge)).ToArray()));
        }

        public void ServerVerifyChallengeResponse(HawkNetworkManager networkManager, HawkConnection connection, ArraySegment<byte> response, Action<HawkConnection> accept, Action<HawkConnection, ArraySegment<byte>> reject)
        {
            // The first half of the response is read as the challenge, and the rest must equal its
            // mix.
            var challenge = new ArraySegment<byte>(response.Array, response.Offset, response.Count / 2);
            if (Mix(challenge).SequenceEqual(response.Skip(response.Count / 2)))
            {
                accept(connection);
            }
            else
            {
                // The client prints this reason in ClientHandleReject.
                reject(connection, new ArraySegment<byte>(Encoding.UTF8.GetBytes("wrong key")));
            }
        }

        public void ClientHandleReject(HawkNetworkManager networkManager, HawkConnection host, ArraySegment<byte> rejectReason)
        {
            // Prints the reason the server sent, decoded from the segment's own range.
            Console.WriteLine("rejected: " + Encoding.UTF8.GetString(rejectReason.Array, rejectReason.Offset, rejectReason.Count));
        }
    }
}
