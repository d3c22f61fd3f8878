/*
 * Base MonoBehaviour for components that work with a HawkNetworkObject, offering empty hooks for
 * registering RPCs and for post-start work.
 */
using UnityEngine;

namespace HawkNetworking
{
    public class HawkNetworkSubBehaviour : MonoBehaviour, IHawkNetworkSubBehaviour
    {
        public HawkNetworkObject networkObject;

        public virtual void RegisterRPCs(HawkNetworkObject networkObject)
        {

        }

        /// <summary>
        /// Overrides should call this base so that networkObject gets set.
        /// </summary>
        public virtual void NetworkStart(HawkNetworkObject networkObject)
        {
            this.networkObject = networkObject;
        }

        public virtual void NetworkPost(HawkNetworkObject networkObject)
        {
            
        }

        protected virtual void OnValidate()
        {

        }

        public GameObject GetGameObject()
        {
            return gameObject;
        }
    }
}
