using System.Collections.Generic;
using System.Reflection.Emit;
using System;
using UnityEngine;

namespace HawkNetworking
{
    /// <summary>
    /// One per GameObject, because sub-behaviour discovery matches children to the nearest
    /// HawkNetworkBehaviour found on or above them.
    /// </summary>
    [DisallowMultipleComponent]
    public abstract class HawkNetworkBehaviour : MonoBehaviour
    {
        public HawkNetworkObject networkObject;
        [SerializeField, HawkReadOnly] private string assetID;


        /// <summary>
        /// -1 marks a spawned prefab; IsSceneObject compares against it, so a real scene hash code
        /// must never be -1.
        /// </summary>
        private int originalSceneHashCode = -1;
        public HawkAction<HawkNetworkObject> networkStart = new HawkAction<HawkNetworkObject>();
        public HawkAction<HawkNetworkObject> registerRPCs = new HawkAction<HawkNetworkObject>();
        public HawkAction<HawkNetworkObject> networkPost = new HawkAction<HawkNetworkObject>();
        public HawkAction<HawkNetworkBehaviour> onDestroy = new HawkAction<HawkNetworkBehaviour>();

        private int unqiueSceneCode;

        private bool bSendTransform = false;


        private bool bFakeInitialize;
        private bool bIsSpawnedObject = false;

        static bool ManagerInit;
        static HawkNetworkManager ManagerSingleton;

        protected virtual void Awake()
        {
        }

        static HawkNetworkManager Manager
        {
            get
            {
                if (!ManagerInit)
                {
                    ManagerSingleton = HawkNetworkManager.DefaultInstance;
                    ManagerInit = true;
                }
                return ManagerSingleton;
            }
        }

        protected virtual void Start()
        {
            // A non-networked instance (FakeInitialize) has nothing to assign.
            if (!bFakeInitialize)
            {
                Manager.Assign(this);
            }
        }

        protected virtual void OnDestroy()
        {
            onDestroy.Invoke(this);
            if (HawkNetworkManager.InstanceExists)
            {
                Manager.Unassign(this);
            }
        }

        protected virtual void OnValidate()
        {
        }

        /// <summary>
        /// This will be invoked as soon the object is spawned, it gives a unique network class for the networkBehaviours to use<br/><br/>
        /// Usually <paramref name="networkObject"/> will be (this) unless the networkobject is different<br/><br/>
        /// Used internally
        /// </summary>
        public void Initialize(HawkNetworkObject networkObject)
        {
            // Guards re-entry: once networkObject is set, or FakeInitialize was called, a second
            // call does nothing. The this == null check catches a destroyed Unity object.
            if(IsInitialized() == true || this == null)
            {
                return;
            }

            this.networkObject = networkObject;

            // Sub-behaviours are gathered once, up front, so all three phases below see the same
            // list.
            List<IHawkNetworkSubBehaviour> behaviours = GetSubBehaviours();

            // Phase order matters: every RPC is registered before any NetworkStart runs, and
            // networkObject.Initialize runs before any NetworkPost.
            RegisterRPCs(networkObject);

            registerRPCs.Invoke(networkObject);

            // Sub-behaviours run in reverse discovery order in every phase, after this behaviour
            // and its event listeners.
            for (int i = behaviours.Count - 1; i >= 0; i--)
            {
                behaviours[i].RegisterRPCs(networkObject);
            }

            NetworkStart(networkObject);

            networkStart.Invoke(networkObject);

            for (int i = behaviours.Count - 1; i >= 0; i--)
            {
                behaviours[i].NetworkStart(networkObject);
            }

            // Called between the start and post phases, so NetworkStart handlers cannot yet rely
            // on state that this sets on the network object.
            networkObject.Initialize(this);

            NetworkPost(networkObject);

            networkPost.Invoke(networkObject);

            for (int i = behaviours.Count - 1; i >= 0; i--)
            {
                behaviours[i].NetworkPost(networkObject);
            }
        }

        /// <summary>
        /// Will find all "HawkNetworkSubBehaviour" in children<br/>
        /// The sub behaviour must not have a "HawkNetworkBehaviour" attached inbetween the GameObject they are attached to and this GameObject
        /// </summary>
        /// <returns></returns>
        List<IHawkNetworkSubBehaviour> GetSubBehaviours()
        {
            List<IHawkNetworkSubBehaviour> behaviours = new List<IHawkNetworkSubBehaviour>();

            // true includes inactive children, so disabled sub-behaviours are still initialized.
            GetComponentsInChildren(true, behaviours);

            // Iterating backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = behaviours.Count - 1; i >= 0; i--)
            {
                //check if this GameObject has a HawkNetworkBehaviour
                HawkNetworkBehaviour behaviour = behaviours[i].GetGameObject().GetComponent<HawkNetworkBehaviour>();

                if(behaviour == null)
                {
                    //if not then look in parents from the behaviours gameobject and see if it has another different HawkNetworkBehaviour, returns itself excluding inactive go's
                    behaviour = behaviours[i].GetGameObject().GetComponentInParent<HawkNetworkBehaviour>(true);
                }

                //if not the same as this GameObject then remove the behaviour
                if (behaviour != this)
                {
                    behaviours.RemoveAt(i);
                    continue;
                }
            }

            return behaviours;

        }

        public void FakeInitialize()
        {
            // Makes IsInitialized true without a network object, so a later Initialize call is
            // ignored.
            bFakeInitialize = true;
        }

        /// <summary>
        /// All networkBehaviours are initialized, this is the start point for the networkBehaviour<br/>
        /// Important networkObject information is not availible yet, store the network object if important variables are needed in other functions
        /// </summary>
        /// <param name="networkObject"></param>
        protected virtual void NetworkStart(HawkNetworkObject networkObject)
        {

        }

        /// <summary>
        /// All networkBehaviours are initialized and RPC pool is ready, register ur RPCs here
        /// </summary>
        /// <param name="networkObject"></param>
        protected virtual void RegisterRPCs(HawkNetworkObject networkObject)
        {

        }

        /// <summary>
        /// All networkBehaviours are initialized, all RPCs are ready, this is the end point for the networkBehaviour<br/>
        /// All values will be correct by the time this is triggered also
        /// </summary>
        /// <param name="networkObject"></param>
        protected virtual void NetworkPost(HawkNetworkObject networkObject)
        {

        }

        /// <summary>
        /// If networkObject is valid then this is initialized
        /// </summary>
        /// <returns></returns>
        public bool IsInitialized()
        {
            return networkObject != null || bFakeInitialize;
        }

        /// <summary>
        /// Will be invoked on non spawned objects only, the server decides what hashes are registered with the client from startup
        /// </summary>
        /// <param name="unqiueSceneCode"></param>
        /// <param name="originalSceneHashCode"></param>
        public void InitializeSceneObject(int unqiueSceneCode, int originalSceneHashCode)
        {
            this.originalSceneHashCode = originalSceneHashCode;
            this.unqiueSceneCode = unqiueSceneCode;
        }

        /// <summary>
        /// Returns the original scene hash code, set by InitializeSceneObject
        /// </summary>
        /// <returns></returns>
        public int GetOriginalSceneHashCode()
        {
            return originalSceneHashCode;
        }

        /// <summary>
        /// Returns the unique scene code for the current scene
        /// </summary>
        /// <returns></returns>
        public int GetUniqueSceneCode()
        {
            return unqiueSceneCode;

        }

        /// <summary>
        /// Returns if this is a scene object<br/>
        /// If the object exists on the map then this will be true, if the object is a prefab spawned in then this is false
        /// </summary>
        /// <returns></returns>
        public bool IsSceneObject()
        {
            return originalSceneHashCode != -1;
        }

        /// <summary>
        /// Returns if the server is running
        /// </summary>
        /// <returns></returns>
        public bool IsServer()
        {
            return HawkNetworkManager.DefaultInstance.IsServer();
        }

        /// <summary>
        /// Returns if a connection with a server is active
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            return HawkNetworkManager.DefaultInstance.IsConnected();
        }

        /// <summary>
        /// Return the asset ID
        /// </summary>
        /// <returns></returns>
        public Guid GetAssetId()
        {
            // A missing or malformed asset id yields Guid.Empty rather than an exception.
            Guid.TryParse(assetID, out Guid result);

            return result;
        }

        /// <summary>
        /// Legacy function for editor scripts
        /// </summary>
        /// <returns></returns>
        public string GetAssetIdRaw()
        {
            return assetID;
        }

        /// <summary>
        /// Returns if this Object was dynamically spawned in via the API
        /// </summary>
        /// <returns></returns>
        public bool IsSpawnedObject()
        {
            return bIsSpawnedObject;
        }

        public void SetSendTransform(bool bSendTransform)
        {
            this.bSendTransform = bSendTransform;
        }

        public bool GetSendTransform()
        {
            return bSendTransform;
        }

        public void SetIsSpawnedObject(bool bIsSpawnedObject)
        {
            this.bIsSpawnedObject = bIsSpawnedObject;
        }

        public HawkSpawnNetworkPrefab GetSpawnNetworkPrefabMessage()
        {
            // bIsOwner is always false here; the caller must set it for the recipient that owns
            // the object. Requires Initialize to have run, since networkObject is dereferenced.
            return new HawkSpawnNetworkPrefab
            {
                networkid = networkObject.GetNetworkID(),
                bSendTransform = bSendTransform,
                prefabAssetid = GetAssetId(),
                position = transform.position,
                rotation = transform.rotation,
                bIsOwner = false,
            };
        }

    }
}
