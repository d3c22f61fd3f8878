/*
 * Extends HawkConnection with the LiteNetLib NetPeer it belongs to.
 */
using LiteNetLib;

namespace HawkNetworking
{
    public class LiteConnection : HawkConnection
    {
        public NetPeer Peer;
    }
}
