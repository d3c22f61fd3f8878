/*
 * Simple multicast callback lists that keep their delegates in a List and call them from the last
 * added to the first. The HawkFuncBool variants form a veto chain that stops at the first callback
 * returning false. The HawkAction variants run each registered callback in turn.
 */
using System;
using System.Collections.Generic;

public class HawkFuncBool<T, T2>
{
    private List<Func<T, T2, bool>> funcs = new List<Func<T, T2, bool>>();
    public void AddCallback(Func<T, T2, bool> func)
    {
        // Duplicates are allowed, so a delegate added twice runs twice.
        funcs.Add(func);
    }
    public void RemoveCallback(Func<T, T2, bool> func)
    {
        // List.Remove drops only the first matching entry.
        funcs.Remove(func);
    }

    public bool Invoke(T t, T2 t2)
    {
        // Because of the reverse order, the newest callback decides first. For example, with A, B
        // and C added, C runs first, and if it returns false then A and B are never called. With
        // no callbacks the result is true.
        for (int i = funcs.Count - 1; i >= 0; --i)
        {
            if (!funcs[i](t, t2)) { return false; }
        }

        return true;
    }


}
public class HawkFuncBool<T>
{
    private List<Func<T, bool>> funcs = new List<Func<T, bool>>();
    public void AddCallback(Func<T, bool> func)
    {
        funcs.Add(func);
    }
    public void RemoveCallback(Func<T, bool> func)
    {
        funcs.Remove(func);
    }

    public bool Invoke(T t)
    {
        for (int i = funcs.Count - 1; i >= 0; --i)
        {
            // This uses the same newest-first veto order as the two-argument version.
            if (!funcs[i](t)) { return false; }
        }

        return true;
    }


}
public class HawkFuncBool
{
    private List<Func<bool>> funcs = new List<Func<bool>>();
    public void AddCallback(Func<bool> func)
    {
        funcs.Add(func);
    }
    public void RemoveCallback(Func<bool> func)
    {
        funcs.Remove(func);
    }

    public bool Invoke()
    {
        for (int i = funcs.Count - 1; i >= 0; --i)
        {
            if (!funcs[i]()) { return false; }
        }

        return true;
    }


}
public class HawkAction
{
    private List<Action> actions = new List<Action>();

    public void AddCallback(Action action)
    {
        actions.Add(action);
    }

    public void RemoveCallback(Action action)
    {
        actions.Remove(action);
    }

    public void Invoke()
    {
        // Counting down lets a callback remove itself during Invoke without skipping the rest.
        // Callbacks added during the pass sit at higher indices and are not called until the next
        // Invoke.
        for (int i = actions.Count - 1; i >= 0; --i)
        {
            actions[i]();
        }
    }
}
public class HawkAction<T>
{
    private List<Action<T>> actions = new List<Action<T>>();

    public void AddCallback(Action<T> action)
    {
        actions.Add(action);
    }

    public void RemoveCallback(Action<T> action)
    {
        actions.Remove(action);
    }

    public void Invoke(in T v1)
    {
        for (int i = actions.Count - 1; i >= 0; --i)
        {
            actions[i](v1);
        }
    }
    public void Clear()
    {
        actions.Clear();
    }
    public bool HasCallbacks()
    {
        return actions.Count > 0;
    }
}
public class HawkAction<T, T1>
{
    private List<Action<T, T1>> actions = new List<Action<T, T1>>();

    public void AddCallback(Action<T, T1> action)
    {
        actions.Add(action);
    }

    /// <summary>
    /// Returns whether a matching callback was found and removed.
    /// </summary>
    public bool RemoveCallback(Action<T, T1> action)
    {
        return actions.Remove(action);
    }

    public void Invoke(in T v1, in T1 v2)
    {
        for (int i = actions.Count - 1; i >= 0; --i)
        {
            actions[i](v1, v2);
        }
    }
    public void Clear()
    {
        actions.Clear();
    }
    public bool HasCallbacks()
    {
        return actions.Count > 0;
    }
}
public class HawkAction<T, T1, T2>
{
    private List<Action<T, T1, T2>> actions = new List<Action<T, T1, T2>>();

    public void AddCallback(Action<T, T1, T2> action)
    {
        actions.Add(action);
    }

    public bool RemoveCallback(Action<T, T1, T2> action)
    {
        return actions.Remove(action);
    }

    public void Invoke(in T v1, in T1 v2, in T2 v3)
    {
        for (int i = actions.Count - 1; i >= 0; --i)
        {
            actions[i](v1, v2, v3);
        }
    }
    public void Clear()
    {
        actions.Clear();
    }
    public bool HasCallbacks()
    {
        return actions.Count > 0;
    }
}
