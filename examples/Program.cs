// The host's part, on the stand-ins: the engine stand-in's frames, the Steam stand-in's callbacks, one
// networked prefab and one scene. Each event seen is printed as one line.
//   mono Example.exe host NAME [SECONDS]   host a lobby named NAME
//   mono Example.exe join NAME [SECONDS]   join the lobby named NAME
//   mono Example.exe offline [SECONDS]     play offline
using System;
using System.Linq;
using System.Threading;
using HawkNetworking;
using Steamworks;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class ExamplePlayer : HawkNetworkBehaviour
{
    public byte greetRpc;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        greetRpc = networkObject.RegisterRPC((reader, info) => Console.WriteLine("rpc received: " + reader.ReadString()));
    }

    protected override void NetworkPost(HawkNetworkObject networkObject)
    {
        Console.WriteLine("prefab spawned, owner: " + networkObject.IsOwner());
    }
}

public class ExampleSceneObject : HawkNetworkBehaviour
{
    protected override void NetworkPost(HawkNetworkObject networkObject)
    {
        Console.WriteLine("scene object network id: " + networkObject.GetNetworkID());
    }
}

public static class Program
{
    const string PrefabGuid = "7d5e7a40-3c1b-4a8e-9a53-2f0c6e1b9d11";
    const string ScenePath = "Scenes/Level1";

    public static int Main(string[] args)
    {
        string mode = args.FirstOrDefault();
        if (mode != "host" && mode != "join" && mode != "offline" || mode != "offline" && args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example.exe host NAME [SECONDS] | join NAME [SECONDS] | offline [SECONDS]");
            return 2;
        }
        string name = mode == "offline" ? null : args[1];
        // SECONDS is the last argument only when one is present past the name: "host Lobby 30" has
        // 3 > 2 arguments, giving 30, while "offline" has 1, not > 1, giving 20.
        float seconds = args.Length > (name == null ? 1 : 2) ? float.Parse(args.Last()) : 20f;

        // The game's content: one networked prefab and one scene holding one networked object.
        var prefab = Engine.CreatePrefab(PrefabGuid, "Player");
        // Gives the prefab's behaviour the same GUID that the manager registers below.
        Engine.SetSerializedField(prefab.AddComponent<ExamplePlayer>(), "assetID", PrefabGuid);
        Engine.AddScene(ScenePath, () => new GameObject("SceneObject").AddComponent<ExampleSceneObject>());

        if (mode != "offline")
        {
            // Only host and join start Steam, so the loop and shutdown check SteamClient.IsValid
            // rather than the mode.
            SteamClient.Init(480);
        }
        var manager = HawkNetworkManager.DefaultInstance;
        manager.RegisterPrefab(new AssetReference(PrefabGuid));
        // Ends the main loop when set.
        bool bDisconnected = false;
        bool bSceneLoaded = false;
        // Spawns a prefab owned by the player. Once it exists, it sends the greet RPC to all,
        // which prints "rpc received: hello NAME" wherever it arrives.
        Action<HawkConnection> spawn = player => manager.InstantiateNetworkPrefab(prefab, spawned =>
        {
            var greeter = (ExamplePlayer)spawned;
            greeter.networkObject.SendRPC(greeter.greetRpc, RPCRecievers.All, "hello " + player.Name);
        }, owner: player);
        manager.onConnect += () => Console.WriteLine("connected");
        // Prints only the first disconnect; the flag also stops the loop.
        manager.onDisconnect += () =>
        {
            if (!bDisconnected)
            {
                Console.WriteLine("disconnected");
            }
            bDisconnected = true;
        };
        manager.onServerCreated += () =>
        {
            Console.WriteLine("server created");
            if (mode == "host")
            {
                manager.SetServerName(name);
                HawkSceneManager.LoadSceneAsync(new LoadUnloadSceneData(ScenePath));
            }
        };
        // The host spawns its players' prefabs once its scene has loaded, so that the load keeps them.
        manager.onPlayerAccepted += player =>
        {
            Console.WriteLine("player accepted: " + player.Name);
            // Offline spawns at once. The host waits until its scene has loaded, and the
            // scene-loaded handler spawns those accepted before that.
            if (mode == "offline" || bSceneLoaded)
            {
                spawn(player);
            }
        };
        HawkSceneManager.onSceneLoaded += data =>
        {
            Console.WriteLine("scene loaded: " + data.GetPath());
            if (mode == "host")
            {
                bSceneLoaded = true;
                // Catches every player accepted before the load, since onPlayerAccepted skipped
                // them.
                manager.IteratePlayers(spawn);
            }
        };
        // Gets the results of join mode's requests. The first lobby whose name matches is joined;
        // with no match, nothing happens.
        manager.onLobbiesUpdated += lobbies => lobbies.FirstOrDefault(x => x.GetLobbyName() == name)?.Join();

        // Join has no case here: it connects through the lobby requests in the loop.
        switch (mode)
        {
            case "host":
                manager.HostServer(4);
                break;
            case "offline":
                manager.Offline();
                break;
        }

        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        var nextRequest = DateTime.UtcNow;
        while (DateTime.UtcNow < deadline && !bDisconnected)
        {
            // While not connected, lobbies are requested at most once a second.
            if (mode == "join" && !manager.IsConnected() && DateTime.UtcNow >= nextRequest)
            {
                manager.RequestLobbies();
                nextRequest = DateTime.UtcNow.AddSeconds(1);
            }
            if (SteamClient.IsValid)
            {
                SteamClient.RunCallbacks();
            }
            // One engine frame per pass, about every 15 ms plus the work.
            Engine.RunFrame();
            Thread.Sleep(15);
        }

        // Quits the engine before Steam is shut down.
        Application.Quit();
        if (SteamClient.IsValid)
        {
            SteamClient.Shutdown();
        }
        return 0;
    }
}
