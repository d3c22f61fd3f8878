/*
 * Packs several byte messages back to back into one buffer sized to the MTU and counts them, so
 * they can be handed out as a single segment and then cleared for reuse.
 */
using System;
using System.Linq;

namespace HawkNetworking
{
    class QueuePacketsData
    {
        private byte[] batchedBytes;
        private int batchedLength; 
        private byte messageCount;

        public QueuePacketsData(int mtu)
        {
            batchedBytes = new byte[mtu];
            batchedLength = 0;
            messageCount = 0;
        }

        public bool Append(ArraySegment<byte> arraySegment)
        {
            return Append(arraySegment.Array, arraySegment.Count, arraySegment.Offset);
        }

        /// <summary>
        /// Refuses, leaving the batch unchanged, when the total would reach the buffer size or 255
        /// messages are already held. With MTU 1200 and 1000 bytes held, a 200-byte message is
        /// refused.
        /// </summary>
        public bool Append(byte[] data, int length, int offset = 0)
        {
            int projectedBatchLenth = batchedLength + length;
            if (projectedBatchLenth >= batchedBytes.Length)
                return false;
            if (messageCount >= 255)
                return false;
            Array.Copy(data, offset, batchedBytes, batchedLength, length);
            batchedLength = projectedBatchLenth;
            ++messageCount;
            return true;
        }

        /// <summary>
        /// Only resets the counters; old bytes stay in the array, but GetArraySegment no longer
        /// covers them.
        /// </summary>
        public void Clear()
        {
            batchedLength = 0;
            messageCount = 0;
        }

        public ArraySegment<byte> GetArraySegment()
        {
            return new ArraySegment<byte>(batchedBytes, 0, batchedLength);
        }

        public int GetMaxMTU()
        {
            return batchedBytes.Length;
        }

        public bool ContainsData()
        {
            return batchedLength > 0;
        }

        public byte GetMessageCount()
        {
            return messageCount;
        }
    }
}
