namespace HawkNetworking
{
    public partial class HawkNetworkObject
    {
        /// <summary>
        /// Raises onDestroy, then destroys the behaviour's GameObject.
        /// </summary>
        private void Destroy_Internal()
        {
            onDestroy.Invoke(this);
            if (networkBehaviour)
            {
                UnityEngine.Object.Destroy(networkBehaviour.gameObject);
            }
        }
    }
}
