using System.Collections.Generic;
using System.Linq;
using R3;

namespace CytaZo
{
    /// <summary>
    /// Helpers for the per-glove stream maps that GloveManager, CalibrationManager and the model
    /// manager publish. Each new map replaces the streams of the one before.
    /// </summary>
    public static class GloveStreamExtensions
    {
        /// <summary>
        /// Every glove's emissions of the latest map, merged into one stream.
        /// </summary>
        public static Observable<T> MergeGloveEmissions<T>(this Observable<Dictionary<ProfileGlove, Observable<T>>> source)
        {
            return source.Select(gloves => Observable.Merge(gloves.Values.ToArray())).Switch();
        }

        /// <summary>
        /// The given glove's stream of the latest map; silent while the map does not hold it.
        /// </summary>
        public static Observable<T> GetGloveStream<T>(this Observable<Dictionary<ProfileGlove, Observable<T>>> source, ProfileGlove glove)
        {
            return source.Select(gloves => gloves.TryGetValue(glove, out var stream) ? stream : Observable.Empty<T>()).Switch();
        }

        /// <summary>
        /// Adds a SMOOTHED step: the weighted mean of the latest step's capacitances over the last
        /// bufferSize frames, the newest frame weighted 1, the one before factor, then factor^2 and
        /// so on. A buffer of 0 or 1 passes the frames through unchanged.
        /// </summary>
        public static Observable<GloveSensorDataProcessed> SmoothCapacitancesWithExponentialWeights(this Observable<GloveSensorDataProcessed> source, float factor, int bufferSize)
        {
            if (bufferSize <= 1)
            {
                return source;
            }

            return Observable.Defer(() =>
            {
                var buffer = new Queue<float[]>();
                return source.Select(frame =>
                {
                    buffer.Enqueue(frame.Capacitances);
                    if (buffer.Count > bufferSize)
                    {
                        buffer.Dequeue();
                    }

                    var smoothed = new float[frame.Capacitances.Length];
                    var weight = 1f;
                    var weightSum = 0f;
                    // The queue runs from oldest to newest, so walk it backwards.
                    foreach (var capacitances in buffer.Reverse())
                    {
                        for (var i = 0; i < smoothed.Length; i++)
                        {
                            smoothed[i] += capacitances[i] * weight;
                        }

                        weightSum += weight;
                        weight *= factor;
                    }

                    for (var i = 0; i < smoothed.Length; i++)
                    {
                        smoothed[i] /= weightSum;
                    }

                    frame.AddProcessedCapacitances(new ProcessedCapacitances(CapacitancesProcess.SMOOTHED, smoothed));
                    return frame;
                });
            });
        }
    }
}
