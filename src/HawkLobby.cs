/*
 * Base class for lobby entries. Subclasses supply Join and the count and data queries, while the
 * name and version are read through GetData under fixed keys. Two optional hooks let a caller veto
 * a join or replace the default join path with its own callback.
 */
using System;

public abstract class HawkLobby
{
    public abstract void Join();


    private Func<bool> shouldJoinFunc;
    private Action<object[]> overrideJoinCallback;

    /// <summary>
    /// Returns true when the override callback ran, so a subclass's Join can skip its own join
    /// path. The args are passed to the callback unchanged.
    /// </summary>
    protected bool HandleOverrideJoin(object[] args)
    {
        if (overrideJoinCallback is not null)
        {
            overrideJoinCallback(args);
            return true;
        }

        return false;
    }

    // Helper funciton to ask steam for lobby info and returns the data as a string.
    public abstract string GetPlayerCount();
    public abstract string GetMaxPlayerCount();
    public abstract string GetData(string key);
    public string GetLobbyName()
    {
        return GetData("lobbyname");
    }

    public string GetLobbyVersion()
    {
        return GetData("lobbyversion");
    }

    public bool IsAllowedToJoin()
    {
        // With no predicate set, joining is always allowed.
        return shouldJoinFunc is null || shouldJoinFunc();
    }

    public void SetShouldJoinFunc(Func<bool> shouldJoinFunc)
    {
        this.shouldJoinFunc = shouldJoinFunc;
    }

    public void SetOverrideJoinCallback(Action<object[]> overrideJoinCallback)
    {
        this.overrideJoinCallback = overrideJoinCallback;
    }

}
