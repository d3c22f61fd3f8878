/*
 * Orders a list of network behaviours by game object name, using distance from the world origin to
 * order equal names. Assigning the list snapshots each object's name and position, and Run sorts
 * using only that snapshot, swapping the behaviours in step with it. When sorting ends, onComplete
 * is queued on the main thread for FixedUpdate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HawkNetworking
{
    class ThreadSortNetworkBehavioursData
    {
        /// <summary>
        /// Assigning runs PrepareData, so the list must be set before Run, and reassigning it
        /// refreshes the snapshot.
        /// </summary>
        public List<HawkNetworkBehaviour> networkBehaviours
        {
            get => _networkBehaviours;
            set => PrepareData(value);
        }
        private List<HawkNetworkBehaviour> _networkBehaviours;
        public Action<ThreadSortNetworkBehavioursData> onComplete;
        public int sceneHashCode;
        public int instanceid;

        public void Run()
        {
            int count = _networkBehaviours.Count;
            //Copy the list to not interfere with player moving while sorting is running
            List<HawkNetworkBehaviour> bufferList = new List<HawkNetworkBehaviour>();
            // Run works on a fresh copy, so the list passed in is never reordered.
            bufferList.AddRange(_networkBehaviours);
            _networkBehaviours = bufferList;

            // Lists of zero or one behaviours skip sorting entirely.
            if (count > 1)
            {
                //Sort by position first
                for (int loop = 0; loop < count; loop++)
                {
                    // Bubble sort over the snapshot; each swap is mirrored in _networkBehaviours,
                    // so index i always refers to the same behaviour in both lists.
                    for (int i = 0; i < count - 1; i++)
                    {
                        ThreadSortNetworkBehaviourData first = networkBehavioursData[i];
                        ThreadSortNetworkBehaviourData second = networkBehavioursData[i + 1];
                        if (first.gameObjectPosition.magnitude.CompareTo(second.gameObjectPosition.magnitude) > 0)
                        {
                            networkBehavioursData[i + 1] = first;
                            networkBehavioursData[i] = second;

                            HawkNetworkBehaviour firstb = _networkBehaviours[i];
                            HawkNetworkBehaviour secondb = _networkBehaviours[i + 1];
                            _networkBehaviours[i + 1] = firstb;
                            _networkBehaviours[i] = secondb;
                        }
                    }
                }

                // Second bubble sort by name. Since it swaps only when a name is strictly greater,
                // equal names keep their order from the position pass: Crate at distance 5, Barrel
                // at 1 and Crate at 2 end as Barrel, Crate 2, Crate 5.
                for (int loop = 0; loop < count; loop++)
                {
                    for (int i = 0; i < count - 1; i++)
                    {
                        ThreadSortNetworkBehaviourData first = networkBehavioursData[i];
                        ThreadSortNetworkBehaviourData second = networkBehavioursData[i + 1];
                        if (string.Compare(first.gameObjectName, second.gameObjectName, StringComparison.InvariantCulture) > 0)
                        {
                            networkBehavioursData[i + 1] = first;
                            networkBehavioursData[i] = second;

                            HawkNetworkBehaviour firstb = _networkBehaviours[i];
                            HawkNetworkBehaviour secondb = _networkBehaviours[i + 1];
                            _networkBehaviours[i + 1] = firstb;
                            _networkBehaviours[i] = secondb;
                        }
                    }
                }            
            }

            // Completion is handed to MainThreadManager for FixedUpdate, so onComplete does not
            // run inside Run itself.
            MainThreadManager.Run(delegate
            {
                onComplete?.Invoke(this);
                return;
            }, UpdateMode.FixedUpdate, false);
        }

        /// <summary>
        /// Parallel to _networkBehaviours: entry i holds the snapshot for behaviour i.
        /// </summary>
        private List<ThreadSortNetworkBehaviourData> networkBehavioursData = new List<ThreadSortNetworkBehaviourData>();

        /// <summary>
        /// Reads each game object's name and transform position once, so the sort does not touch
        /// the live objects.
        /// </summary>
        private void PrepareData(List<HawkNetworkBehaviour> networkBehaviours)
        {
            this._networkBehaviours = networkBehaviours;

            networkBehavioursData.Clear();
            foreach (HawkNetworkBehaviour networkBehaviour in _networkBehaviours)
            {
                ThreadSortNetworkBehaviourData data = new ThreadSortNetworkBehaviourData();
                data.gameObjectName = networkBehaviour.gameObject.name;
                data.gameObjectPosition = networkBehaviour.gameObject.transform.position;
                networkBehavioursData.Add(data);
            }
        }
    }
}
