/*
 * Spreads queued actions over frames: Run lazily creates one persistent PerFrameManager object and
 * queues the action, and Update runs at most two queued actions per frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PerFrameManager : MonoBehaviour
{
    static bool bReady;
    static bool bQuit;

    static PerFrameManager instance = null;

    public static void TouchInstance()
    {
        if (!instance)
        {
            GameObject g = new GameObject("PerFrameManager");
            if (g)
            {
                instance = g.AddComponent<PerFrameManager>();

                DontDestroyOnLoad(g);

                bReady = true;
            }
        }
    }

    Queue<Action> updateActions = new Queue<Action>();

    private void Update()
    {
        // With five actions queued, frames one and two run two each and frame three runs the last;
        // a null action still uses up a slot.
        const int perFrameAllocation = 2;

        for (int i = 0; i < perFrameAllocation; i++)
        {
            if (updateActions.Count > 0)
                updateActions.Dequeue()?.Invoke();
        }
    }

    public static void Run(Action action)
    {
        if (!bReady)
            TouchInstance();
        if (bReady && !bQuit)
            instance.updateActions.Enqueue(action);
    }

    private void OnApplicationQuit()
    {
        bQuit = true;
    }
}
