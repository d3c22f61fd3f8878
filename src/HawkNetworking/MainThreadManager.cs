using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace HawkNetworking
{
    public enum UpdateMode
    {
        FixedUpdate,
        LateFixedUpdate,
    }

    /// <summary>
    /// Runs actions queued from any thread on the main thread: FixedUpdate ones in FixedUpdate,
    /// LateFixedUpdate ones after the fixed step.
    /// </summary>
    [DisallowMultipleComponent]
    public class MainThreadManager : MonoBehaviour
    {
        private static MainThreadManager instance;
        private static Thread mainThread;
        private static readonly object queueLock = new object();
        private static readonly List<Action>[] queues = { new List<Action>(), new List<Action>() };
        private readonly List<Action> running = new List<Action>();

        /// <summary>
        /// Makes the manager once; called on the main thread.
        /// </summary>
        public static void TouchInstance()
        {
            if (instance)
            {
                return;
            }

            mainThread = Thread.CurrentThread;
            instance = new GameObject(nameof(MainThreadManager)).AddComponent<MainThreadManager>();
            DontDestroyOnLoad(instance.gameObject);
        }

        /// <summary>
        /// Queues the action from any thread. On the main thread it runs at once, unless
        /// bRunNowOnMainThread is false.
        /// </summary>
        public static void Run(Action action, UpdateMode updateMode = UpdateMode.FixedUpdate, bool bRunNowOnMainThread = true)
        {
            if (bRunNowOnMainThread && Thread.CurrentThread == mainThread)
            {
                action();
                return;
            }

            lock (queueLock)
            {
                queues[(int)updateMode].Add(action);
            }
        }

        private void FixedUpdate()
        {
            RunQueued(UpdateMode.FixedUpdate);
        }

        // Update follows the fixed step.
        private void Update()
        {
            RunQueued(UpdateMode.LateFixedUpdate);
        }

        private void RunQueued(UpdateMode updateMode)
        {
            lock (queueLock)
            {
                running.AddRange(queues[(int)updateMode]);
                queues[(int)updateMode].Clear();
            }

            foreach (var action in running)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex);
                }
            }
            running.Clear();
        }
    }
}
