/*
 * Gives the networking code one MonoBehaviour that lives across scene loads, for starting
 * coroutines. It is created lazily. Wait is a coroutine that runs an action after a delay.
 */
using System;
using System.Collections;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// Runs the networking layer's timed actions.
    /// </summary>
    public class NetworkCoroutine : MonoBehaviour
    {
        private static NetworkCoroutine instance;
        private static bool bApplicationQuitting;

        /// <summary>
        /// Made on first use; null once the application quits.
        /// </summary>
        public static NetworkCoroutine Instance
        {
            get
            {
                // After quit, no new GameObject is made during shutdown, so callers must handle
                // null.
                if (bApplicationQuitting)
                {
                    return null;
                }

                // Unity's bool test treats a destroyed instance as missing, so it is made again.
                if (!instance)
                {
                    instance = new GameObject(nameof(NetworkCoroutine)).AddComponent<NetworkCoroutine>();
                    DontDestroyOnLoad(instance.gameObject);
                }
                return instance;
            }
        }

        /// <summary>
        /// Only runs when started as a coroutine, for example on Instance. WaitForSeconds counts
        /// scaled time.
        /// </summary>
        public static IEnumerator Wait(float seconds, Action action)
        {
            yield return new WaitForSeconds(seconds);
            action();
        }

        private void OnApplicationQuit()
        {
            bApplicationQuitting = true;
        }
    }
}
