/*
 * Runs message serialization and deserialization on one background worker thread and hands the
 * results back either on that thread or on the main thread. Serialize and Deserialize add work to
 * the waiting lists under lockThread and pulse the worker. ThreadRun moves that work into
 * worker-only lists, waits when there is none, and processes it. Results flagged for the main
 * thread go into lock-protected lists, which the MainThreadHandle methods drain through
 * MainThreadManager in LateFixedUpdate. Incoming bytes are copied into rented buffers, which are
 * returned once deserialization has run or failed.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

[DisallowMultipleComponent]
public class SerializerDeserializerThread : MonoBehaviour
{
    /// <summary>
    /// These are the producer-side lists, filled by Serialize and Deserialize from any thread and
    /// emptied by the worker; both sides touch them only while holding lockThread.
    /// </summary>
    private volatile List<HawkMesssageThreadSerialize> waiting_serializeMessages = new();
    private volatile List<HawkMessageThreadDeserialize> waiting_deserializeMessages = new();

    private volatile object lockThread = new();

    /// <summary>
    /// This is the worker-to-main handoff: the worker adds to the Thread list under that list's own
    /// lock, and the main thread moves everything into the MainThread list before invoking
    /// callbacks, so no callback runs while the lock is held.
    /// </summary>
    private List<HawkMessageThreadDeserialize> deserilizedMessagesThread = new();
    private List<HawkMessageThreadDeserialize> deserilizedMessagesMainThread = new();

    private List<HawkThreadSerializePost> serializeMessagesThread = new();
    private List<HawkThreadSerializePost> serializeMessagesMainThread = new();

    /// <summary>
    /// These are read and cleared only by the worker thread, so they need no lock while being
    /// processed.
    /// </summary>
    private List<HawkMesssageThreadSerialize> threadOnly_serializeMessages = new();
    private List<HawkMessageThreadDeserialize> threadOnly_deserializeMessages = new();

    #region Singleton

    private static SerializerDeserializerThread _instance;

    private static bool bApplicationQuitting = false;

    public static SerializerDeserializerThread Instance
    {
        get
        {
            // After quit this returns null instead of creating a new object, so callers during
            // shutdown must handle null.
            if (bApplicationQuitting)
                return null;

            if (!_instance)
                _instance = FindObjectOfType<SerializerDeserializerThread>();

            if (!_instance)
                _instance = new GameObject(nameof(SerializerDeserializerThread)).
                    AddComponent<SerializerDeserializerThread>();

            return _instance;
        }
    }

    private void Awake()
    {
        // The first instance to wake, or the one Instance already found, becomes the persistent
        // singleton and starts the worker; later copies destroy their GameObject and never start a
        // thread.
        if (!_instance || _instance == this)
        {
            _instance = this;
            DontDestroyOnLoad(this.gameObject);
            Awake_Checked();
        }
        else
        {
            Debug.LogWarning($"Destroying duplicate object {nameof(SerializerDeserializerThread)}");
            Destroy(this.gameObject);
        }
    }

    private void Awake_Checked()
    {
        HawkNetworking.MainThreadManager.TouchInstance();

        // Caching the method groups as delegates once means each post to MainThreadManager.Run
        // passes the same instance instead of allocating a new delegate per message.
        mainThreadHandleDeserilizedMessages = MainThreadHandleDeserilizedMessages;
        mainThreadHandleSerializedMessages = MainThreadHandleSerializedMessages;

        thread = new Thread(ThreadRun);
        thread.Start();
    }

    #endregion // Singleton

    private void OnDestroy()
    {
        // The flag ends the loop at its next check; Abort is still needed because a worker blocked
        // in Monitor.Wait is never pulsed here.
        bCloseThread = true;
        if (thread != null)
        {
            thread.Abort();
        }
    }

    volatile bool bCloseThread = false;
    Thread thread;

    Action mainThreadHandleDeserilizedMessages;
    Action mainThreadHandleSerializedMessages;

    void MainThreadHandleSerializedMessages()
    {
        // Each queued result schedules its own drain, so a later drain may find the list already
        // emptied and do nothing.
        lock (serializeMessagesThread)
        {
            serializeMessagesMainThread.Clear();
            serializeMessagesMainThread.AddRange(serializeMessagesThread);
            serializeMessagesThread.Clear();
        }

        for (int i = 0; i < serializeMessagesMainThread.Count; i++)
        {
            var serializeMessageMainThread = serializeMessagesMainThread[i];
            serializeMessageMainThread.serialize.onSerialized?.Invoke(serializeMessageMainThread.output);
            // PushWriter runs only after onSerialized has used the output.
            serializeMessageMainThread.writer.PushWriter();
        }

        serializeMessagesMainThread.Clear();
    }

    void MainThreadHandleDeserilizedMessages()
    {
        lock (deserilizedMessagesThread)
        {
            deserilizedMessagesMainThread.Clear();
            deserilizedMessagesMainThread.AddRange(deserilizedMessagesThread);
            deserilizedMessagesThread.Clear();
        }

        for (int i = 0; i < deserilizedMessagesMainThread.Count; i++)
        {
            var deserializedMessageMainThread = deserilizedMessagesMainThread[i];
            ReturnRentedCopy(deserializedMessageMainThread.data);
            deserializedMessageMainThread.onDeserialized?.Invoke(deserializedMessageMainThread.cachedObject);
        }

        deserilizedMessagesMainThread.Clear();
    }

    void ThreadRun()
    {
        while (!bCloseThread)
        {
            // Producers hold this same lock while they add work and pulse, and the counts are
            // checked and the wait begins under it, so a pulse cannot slip in between the check
            // and the wait.
            lock (lockThread)
            {
                threadOnly_serializeMessages.AddRange(waiting_serializeMessages);
                waiting_serializeMessages.Clear();

                threadOnly_deserializeMessages.AddRange(waiting_deserializeMessages);
                waiting_deserializeMessages.Clear();

                // After waking, the worker-only lists are still empty, so this pass does nothing
                // and the next pass collects the new work.
                if (threadOnly_serializeMessages.Count == 0
                    && threadOnly_deserializeMessages.Count == 0)
                    Monitor.Wait(lockThread);
            }

            #region Serialize
            // Within each pass, serialization work is done before deserialization, and each runs
            // in arrival order.
            for (int i = 0; i < threadOnly_serializeMessages.Count; i++)
            {
                var serializeThread = threadOnly_serializeMessages[i];
                ThreadSerialize(serializeThread);
            }
            threadOnly_serializeMessages.Clear();
            #endregion // Serialize

            #region Deserialize
            // Messages
            for (int i = 0; i < threadOnly_deserializeMessages.Count; i++)
            {
                var deserializeThread = threadOnly_deserializeMessages[i];
                ThreadDeserialize(deserializeThread);
            }
            threadOnly_deserializeMessages.Clear();
            #endregion // Deserialize
        }
    }

    private void ThreadSerialize(HawkMesssageThreadSerialize threadSerialize)
    {
        // On the main-thread path the writer travels with the result in the post, and
        // MainThreadHandleSerializedMessages invokes onSerialized and then pushes it.
        var result = threadSerialize.hawkMessage.SerializeNonAlloc(out var writer);

        if (threadSerialize.bMainThreadAfterSerialize)
        {
            lock (serializeMessagesThread)
            {
                HawkThreadSerializePost serializePost = default;
                serializePost.serialize = threadSerialize;
                serializePost.writer = writer;
                serializePost.output = result;
                serializeMessagesThread.Add(serializePost);
            }
            HawkNetworking.MainThreadManager.Run(mainThreadHandleSerializedMessages, HawkNetworking.UpdateMode.LateFixedUpdate);
        }
        else
        {
            threadSerialize.onSerialized?.Invoke(result);
            writer.PushWriter();
        }
    }

    void ThreadDeserialize(HawkMessageThreadDeserialize threadDeserialize)
    {
        HawkNetworking.IHawkMessage hawkMessage = null;

        // With a cached object, the data is deserialized into that existing instance. Otherwise a
        // new message of dataType is created. Data that fails to deserialize is logged and dropped,
        // and the worker goes on with the next message.
        try
        {
            if (threadDeserialize.cachedObject != null)
                hawkMessage = threadDeserialize.cachedObject.Deserialize(threadDeserialize.data);
            else
                hawkMessage = threadDeserialize.data.Deserialize(threadDeserialize.dataType);
        }
        catch (Exception ex)
        {
            Debug.LogError(ex);
            ReturnRentedCopy(threadDeserialize.data);
            return;
        }

        if (threadDeserialize.bMainThreadAfterDeserialize)
        {
            // The deserialized message rides in cachedObject, which
            // MainThreadHandleDeserilizedMessages hands to onDeserialized after returning the
            // buffer.
            threadDeserialize.cachedObject = hawkMessage;

            lock (deserilizedMessagesThread)
            {
                deserilizedMessagesThread.Add(threadDeserialize);
            }
            HawkNetworking.MainThreadManager.Run(mainThreadHandleDeserilizedMessages, HawkNetworking.UpdateMode.LateFixedUpdate);
        }
        else
        {
            ReturnRentedCopy(threadDeserialize.data);
            threadDeserialize.onDeserialized?.Invoke(hawkMessage);
        }
    }

    public void Serialize(HawkNetworking.IHawkMessage hawkMessage, OnThreadSerialized onSerialized, bool bMainThreadAfterSerialize)
    {
        HawkMesssageThreadSerialize threadSerialize = default;
        threadSerialize.hawkMessage = hawkMessage;
        threadSerialize.onSerialized = onSerialized;
        threadSerialize.bMainThreadAfterSerialize = bMainThreadAfterSerialize;

        lock (lockThread)
        {
            waiting_serializeMessages.Add(threadSerialize);
            Monitor.Pulse(lockThread);
        }
    }

    public void Deserialize(ArraySegment<byte> data, Type dataType, OnThreadDeserialized onDeserialized,
        bool bMainThreadAfterDeserialize)
    {
        HawkMessageThreadDeserialize threadDeserialize = default;
        // The caller's segment is copied into a rented buffer of data.Count bytes, so the caller
        // may reuse its own array once this returns; the copy is returned after deserialization on
        // either path, or on failure.
        threadDeserialize.data = MakeRentedCopy(data);
        threadDeserialize.dataType = dataType;
        threadDeserialize.onDeserialized = onDeserialized;
        threadDeserialize.bMainThreadAfterDeserialize = bMainThreadAfterDeserialize;

        lock (lockThread)
        {
            waiting_deserializeMessages.Add(threadDeserialize);
            Monitor.Pulse(lockThread);
        }
    }

    /// <summary>
    /// This matches the other overload, except that the bytes are deserialized into cachedObject
    /// and no dataType is stored.
    /// </summary>
    public void Deserialize(ArraySegment<byte> data, HawkNetworking.IHawkMessage cachedObject, OnThreadDeserialized onDeserialized,
        bool bMainThreadAfterDeserialize)
    {
        HawkMessageThreadDeserialize threadDeserialize = default;
        threadDeserialize.data = MakeRentedCopy(data);
        threadDeserialize.cachedObject = cachedObject;
        threadDeserialize.onDeserialized = onDeserialized;
        threadDeserialize.bMainThreadAfterDeserialize = bMainThreadAfterDeserialize;

        lock (lockThread)
        {
            waiting_deserializeMessages.Add(threadDeserialize);
            Monitor.Pulse(lockThread);
        }
    }

    private static ArraySegment<byte> MakeRentedCopy(ArraySegment<byte> data)
    {
        var buffer = HawkBufferRent.RentBuffer(data.Count);
        Array.Copy(data.Array, data.Offset, buffer.Array, buffer.Offset, data.Count);
        return buffer;
    }

    private static void ReturnRentedCopy(ArraySegment<byte> data)
    {
        HawkBufferRent.ReturnBuffer(data);
    }

    private void OnApplicationQuit()
    {
        bApplicationQuitting = true;
    }
}
