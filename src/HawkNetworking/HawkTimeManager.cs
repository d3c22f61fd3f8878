/*
 * Keeps a millisecond clock that runs from construction and can be offset to match a given
 * timestep.
 */
using UnityEngine;
using System.Diagnostics;

namespace HawkNetworking
{
    public class HawkTimeManager
    {
        public Stopwatch timer { get; private set; }
        public long Milliseconds
        {
            get { return timer.ElapsedMilliseconds;  }
        }
        public ulong Timestep
        {
            get { return (ulong)this.Milliseconds + timeOffset; }
        }
        private ulong timeOffset;

        public HawkTimeManager()
        {
            timer = new Stopwatch();
            timer.Start();
        }

        /// <summary>
        /// Picks the offset so Timestep reads timeStep right now: elapsed 500 and timeStep 2000
        /// give offset 1500, and both advance together after that.
        /// </summary>
        public void SetStartTime(ulong timeStep)
        {
            timeOffset = timeStep - (ulong)timer.ElapsedMilliseconds;
        }
    }
}
