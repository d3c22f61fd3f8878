using System;
using System.Collections.Generic;
using System.IO;

namespace HawkNetworking.Tests
{
    /// <summary>Test helper: the peers of one test, sharing a lobby folder of their own.</summary>
    public abstract class PeerTest : IDisposable
    {
        protected readonly string lobbies = Peer.NewLobbyFolder();
        readonly List<Peer> peers = new List<Peer>();

        protected Peer Start(string name, string p2pTimeout = "10")
        {
            var peer = Peer.Start(lobbies, name, p2pTimeout);
            peers.Add(peer);
            return peer;
        }

        protected Peer Example(string name, string args)
        {
            var peer = Peer.Example(lobbies, name, args);
            peers.Add(peer);
            return peer;
        }

        /// <summary>A host of the lobby "Room", its server created.</summary>
        protected Peer Host(string command = "host Room")
        {
            var host = Start("Hosty").Do(command);
            host.Expect("server created");
            return host;
        }

        /// <summary>A client in the lobby "Room", connected.</summary>
        protected Peer Join(string name, string p2pTimeout = "10")
        {
            var client = Start(name, p2pTimeout).Do("join Room");
            client.Expect("connected");
            return client;
        }

        public void Dispose()
        {
            peers.ForEach(x => x.Dispose());
            if (Directory.Exists(lobbies))
            {
                Directory.Delete(lobbies, true);
            }
        }
    }
}
