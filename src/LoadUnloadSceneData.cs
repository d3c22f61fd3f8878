using System;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;


/// <summary>
/// Network message asking peers to load or unload a scene, with a local completion callback.
/// </summary>
[Serializable]
public class LoadUnloadSceneData : HawkNetworking.IHawkMessage
{
    public enum LoadUnloadSceneMode
    {
        Load,
        Unload,
    }

    public LoadUnloadSceneData()
    {

    }

    public LoadUnloadSceneData(string path, bool bAddressables = false, LoadSceneMode loadMode = LoadSceneMode.Single)
    {
        SetPath(path);
        this.bAddressables = bAddressables;
        this.loadMode = loadMode;
    }

    string name;
    string path;//Path Trimmed and possibly fixed with .unity if it does not exist. We do not use this variable like this, its for internal use only.
    string pathRaw; //This is what the user put in.
    public bool bAddressables;//Load with adderssables perhaps, this is done in the custom class.
    public LoadUnloadSceneMode mode;//load or unload
    public LoadSceneMode loadMode;
    public Action<LoadUnloadSceneData> complete;//Implment the callback here! This is called when load/unload happens.
    public void Deserialize(HawkNetworking.HawkNetReader reader)
    {
        // Sent as a bool, so only the two modes can be encoded.
        mode = reader.ReadBoolean() ? LoadUnloadSceneMode.Load : LoadUnloadSceneMode.Unload;//This is 2 opositve variables but we could provide more.
        // The raw path is sent and re-derived here, keeping name and path in step with it.
        SetPath(reader.ReadString());
        bAddressables = reader.ReadBoolean();  //1 byte.
        // The load mode travels as one byte, limiting it to values up to 255.
        loadMode = (LoadSceneMode)reader.ReadByte();
    }
    public void Serialize(HawkNetworking.HawkNetWriter writer)
    {
        writer.Write(mode == LoadUnloadSceneMode.Load);
        writer.Write(pathRaw);
        writer.Write(bAddressables);
        writer.Write((byte)loadMode);

    }

    /// <summary>
    /// Name is the text after the last '/', e.g. "Scenes/Level1" gives "Level1" and path
    /// "Scenes/Level1.unity".
    /// </summary>
    public void SetPath(string path)
    {
        pathRaw = path;
        this.path = path;
        int lastDirectoryCharIndex = path.LastIndexOf('/');
        if (lastDirectoryCharIndex == -1)
        {
            name = path;
        }
        else
        {
            name = path.Substring(lastDirectoryCharIndex + 1, path.Length - lastDirectoryCharIndex - 1);
        }

        // Any occurrence of ".unity" suppresses the suffix, not only one at the end.
        if (this.path.IndexOf(".unity") == -1)
        {
            this.path += ".unity";
        }
    }

    public string GetPath()
    {
        return path;
    }
    public string GetPathRaw()
    {
        return pathRaw;
    }
    public string GetName()
    {
        return name;
    }
    /// <summary>
    /// Looks up by name, so two scenes sharing a name in different folders cannot be told apart.
    /// </summary>
    public Scene GetLoadedScene()
    {
        return SceneManager.GetSceneByName(name);
    }
    /// <summary>
    /// Invalid until a non-empty path is set; the parameterless constructor leaves it invalid.
    /// </summary>
    public bool IsValid()
    {
        return !string.IsNullOrEmpty(pathRaw);
    }
}
