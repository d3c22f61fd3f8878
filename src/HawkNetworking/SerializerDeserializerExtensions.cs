/*
 * Extension methods that turn messages and RPC argument lists into bytes with pooled
 * HawkNetWriters, and fill messages from bytes with pooled HawkNetReaders. Most serializers copy
 * the result out and return the writer to its pool. The out overload instead leaves the bytes in
 * the writer's buffer for the caller, who pushes the writer back afterward. Deserializing borrows
 * a reader from a locked stack, points it at the segment, runs the read, and returns the reader
 * even when the read throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HawkNetworking
{
    public delegate void OnThreadSerialized(ArraySegment<byte> data);
    public delegate void OnThreadDeserialized(IHawkMessage message);

    public struct HawkMesssageThreadSerialize
    {
        public IHawkMessage hawkMessage;
        public OnThreadSerialized onSerialized;
        public bool bMainThreadAfterSerialize;
    }

    public struct HawkMessageThreadDeserialize
    {
        public ArraySegment<byte> data;
        public Type dataType;
        public IHawkMessage cachedObject;
        public OnThreadDeserialized onDeserialized;
        public bool bMainThreadAfterDeserialize;
    }

    public struct HawkThreadSerializePost
    {
        public HawkMesssageThreadSerialize serialize;
        public HawkNetWriter writer;
        public ArraySegment<byte> output;
    }

    public static class SerializerDeserializerExtensions
    {
        /// <summary>
        /// Shared by every thread, so each pop and push takes the lock.
        /// </summary>
        private static readonly Stack<HawkNetReader> readers = new Stack<HawkNetReader>();

        /// <summary>
        /// The result has an array of its own, from index 0, so it stays valid while it is held.
        /// </summary>
        public static ArraySegment<byte> SerializeNonAlloc(this IHawkMessage message)
        {
            // The copy is taken before PushWriter, since a pooled writer's buffer can be
            // overwritten by its next user.
            var result = message.SerializeNonAlloc(out var writer).Copy();
            writer.PushWriter();
            return result;
        }

        /// <summary>
        /// The result lies in the writer's buffer until the caller pushes the writer back.
        /// </summary>
        public static ArraySegment<byte> SerializeNonAlloc(this IHawkMessage message, out HawkNetWriter writer)
        {
            writer = HawkNetWriter.PopWriter();
            message.Serialize(writer);
            return writer.ToArraySegment();
        }

        /// <summary>
        /// RPC arguments, each written with the writer's overload for its type.
        /// </summary>
        public static ArraySegment<byte> SerializeNonAlloc(this object[] objects)
        {
            var writer = HawkNetWriter.PopWriter();
            // Values are written in array order, which is the order the receiver must read them.
            foreach (var value in objects)
            {
                switch (value)
                {
                    // Boxed values match only their exact type, so a short or long argument falls
                    // to the default case.
                    case bool v: writer.Write(v); break;
                    case byte v: writer.Write(v); break;
                    case ushort v: writer.Write(v); break;
                    case int v: writer.Write(v); break;
                    case uint v: writer.Write(v); break;
                    case string v: writer.Write(v); break;
                    case Vector3 v: writer.Write(v); break;
                    case Quaternion v: writer.Write(v); break;
                    case Guid v: writer.Write(v); break;
                    case IHawkMessage v: writer.Write(v); break;
                    default:
                        // The writer goes back to the pool before the throw.
                        writer.PushWriter();
                        // A null argument reports "null" as its type.
                        throw new NotSupportedException("An RPC argument can't be " + (value?.GetType().Name ?? "null"));
                }
            }
            var result = writer.ToArraySegment().Copy();
            writer.PushWriter();
            return result;
        }

        public static T Deserialize<T>(this ArraySegment<byte> data) where T : IHawkMessage, new()
        {
            return new T().Deserialize(data);
        }

        public static T Deserialize<T>(this byte[] data) where T : IHawkMessage, new()
        {
            return new ArraySegment<byte>(data).Deserialize<T>();
        }

        /// <summary>
        /// Fills the message and returns it (a struct comes back as the filled copy).
        /// </summary>
        public static T Deserialize<T>(this T message, ArraySegment<byte> data) where T : IHawkMessage
        {
            // The lambda fills the parameter itself, so for a struct T the filled copy is what
            // gets returned.
            data.Deserialize(reader => message.Deserialize(reader));
            return message;
        }

        public static IHawkMessage Deserialize(this ArraySegment<byte> data, Type type)
        {
            // The type needs a parameterless constructor and must implement IHawkMessage, or the
            // call throws.
            return ((IHawkMessage)Activator.CreateInstance(type)).Deserialize(data);
        }

        public static void Deserialize(this ArraySegment<byte> data, Action<HawkNetReader> read)
        {
            HawkNetReader reader;
            lock (readers)
            {
                reader = readers.Count > 0 ? readers.Pop() : new HawkNetReader();
            }
            try
            {
                // The reader reads data's own array, and read must not keep the reader, because it
                // returns to the pool right after.
                reader.Set(data);
                read(reader);
            }
            finally
            {
                lock (readers)
                {
                    readers.Push(reader);
                }
            }
        }

        public static ArraySegment<byte> Copy(this ArraySegment<byte> data)
        {
            // An empty or default segment gives a zero-length array without touching the source.
            var bytes = new byte[data.Count];
            if (data.Count > 0)
            {
                Buffer.BlockCopy(data.Array, data.Offset, bytes, 0, data.Count);
            }
            return new ArraySegment<byte>(bytes);
        }
    }
}
