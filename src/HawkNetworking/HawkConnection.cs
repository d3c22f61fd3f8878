/*
 * Holds per-connection state: an id, host and Me flags, display name, authentication flag and
 * last-message time.
 */
using UnityEngine;

namespace HawkNetworking
{
    public class HawkConnection
    {
        public int Id;

        public bool IsHost;

        public bool Me;
        /// <summary>
        /// Connection display name
        /// </summary>
        public string Name;

        public bool Authenticated = false;

        public float lastMessageTime;
    }
}
