/*
 * Records frame times at or above a threshold with UTC timestamps, keeping only those from the
 * last 60 seconds. AddFrame records and prunes, and both read properties prune first, so results
 * stay within the window even when no frames arrive.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace UltraHUD
{
    public class SpikeTracker
    {
        public float SpikeThresholdMs { get; set; } = 20.0f;
        private readonly List<(DateTime Time, float Value)> _spikes = new();
        
        public void AddFrame(float frameTime)
        {
            // The comparison is inclusive, so a 20.0 ms frame counts at the default threshold.
            if (frameTime >= SpikeThresholdMs)
            {
                _spikes.Add((DateTime.UtcNow, frameTime));
            }
            
            Cleanup();
        }

        private void Cleanup()
        {
            var limit = DateTime.UtcNow.AddSeconds(-60.0);
            _spikes.RemoveAll(s => s.Time < limit);
        }

        public int SpikesLastMinute
        {
            get
            {
                Cleanup();
                return _spikes.Count;
            }
        }

        public float[] LastSpikeValues
        {
            get
            {
                Cleanup();
                // Returns at most five values, newest first: spikes 21, 25, 30 give [30, 25, 21].
                return _spikes.TakeLast(5).Select(s => s.Value).Reverse().ToArray();
            }
        }
    }
}
