/*
 * Shares each addressable asset across callers, counting references by the asset GUID.
 * LoadAssetAsync_Fix hands back an object that is already loaded, adds the callback to a load
 * still in flight, or creates the entry and starts the single load. The load's Completed handler
 * stores the result and fires every callback queued so far. ReleaseAssetAsync_Fix undoes one load
 * request and releases the asset when the count reaches zero, so each load call needs a matching
 * release.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

class AddressablesLoaded
{
    /// <summary>
    /// Number of load calls not yet matched by a release.
    /// </summary>
    public int refCount;
    /// <summary>
    /// Holds all callbacks waiting for this asset; callers that arrive before the load completes
    /// are chained on with +=.
    /// </summary>
    public Action<UnityEngine.Object> completed;
    public UnityEngine.Object result;
    public AssetReference assetReference;
}
public static class AddressablesManager
{
    private static Dictionary<Guid, AddressablesLoaded> loadedAssets = new Dictionary<Guid, AddressablesLoaded>();

    public static void LoadAssetAsync_Fix(this AssetReference assetReference, Action<UnityEngine.Object> completed)
    {
        // If the GUID string does not parse, the call does nothing and completed is never invoked.
        if (Guid.TryParse(assetReference.AssetGUID, out Guid guid))
        {

            if (loadedAssets.TryGetValue(guid, out AddressablesLoaded data))
            {
                ++data.refCount;
                if (data.result != null)
                {
                    completed?.Invoke(data.result);
                    return;
                }

                data.completed += completed;
                return;
            }

            AddressablesLoaded newData = new AddressablesLoaded { refCount = 1, completed = completed, assetReference = assetReference };
            loadedAssets.Add(guid, newData);
            assetReference.LoadAssetAsync<UnityEngine.Object>().Completed += (x) =>
            {
                if (x.Status == AsyncOperationStatus.Succeeded)
                {
                    newData.result = x.Result;
                    newData.completed?.Invoke(newData.result);
                }
                else
                {
                    // On failure every waiting callback receives null, and the entry is dropped so
                    // that a later request loads the asset again. An entry already released, or
                    // replaced by a newer load, is left to its own holders.
                    if (loadedAssets.TryGetValue(guid, out AddressablesLoaded current) && current == newData)
                    {
                        loadedAssets.Remove(guid);
                        assetReference.ReleaseAsset();
                    }
                    newData.completed?.Invoke(null);
                }
            };
        }

    }

    public static void ReleaseAssetAsync_Fix(this AssetReference assetReference)
    {
        if (Guid.TryParse(assetReference.AssetGUID, out Guid guid))
        {
            if (loadedAssets.TryGetValue(guid, out AddressablesLoaded data))
            {
                // For example, two loads give refCount 2; the first release leaves 1, and the
                // second reaches 0, which releases the asset and drops the entry.
                if (--data.refCount <= 0)
                {
                    data.assetReference.ReleaseAsset();
                    loadedAssets.Remove(guid);
                }
            }
        }
    }
}
