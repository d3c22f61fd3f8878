using System;
using System.Collections.Generic;

/// <summary>
/// Thread-safe pool of byte arrays shared by all callers.
/// </summary>
public static class HawkBufferRent
{
    static Queue<byte[]> SharedAllocatedMemory = new Queue<byte[]>();
    static object SharedMemoryLock = new object();

    public static ArraySegment<byte> RentBuffer(int size)
    {
        lock (SharedMemoryLock)
        {
            if (SharedAllocatedMemory.Count > 0)
            {

                var bytes = SharedAllocatedMemory.Dequeue();
                // A pooled array that is too small is replaced by a larger copy; the smaller one
                // is dropped.
                if (bytes.Length < size)
                {
                    Array.Resize(ref bytes, size);
                }
                // The returned array may be longer than size; only the segment's range is meant
                // for use.
                return new ArraySegment<byte>(bytes, 0, size);

            }
            else
            {
                return new ArraySegment<byte>(new byte[size], 0, size);
            }
        }
    }

    public static void ReturnBuffer(ArraySegment<byte> buffer)
    {
        lock (SharedMemoryLock)
        {


            //There is a potential memory leak. If you rent two buffers of different sizes, you will always return the last one. This keeps growing the size of the memory over time. It's not large and I cannot enforce sizing. 
            SharedAllocatedMemory.Enqueue(buffer.Array);
        }
    }


}
