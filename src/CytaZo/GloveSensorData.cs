/*
 * A glove frame carries its raw values plus an append-only history of processing stages.
 * Capacitances returns the newest stage, and GetProcess finds a named one. Calibration collects
 * frames during a calibration and widens a per-sensor Range with each one; Normalize in
 * CalibrationManager later scales frames by those ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CytaZo
{
    [Serializable]
    public class GloveSensorDataProcessed : IGloveSensorData
    {
        public List<ProcessedCapacitances> ProcessedCapacitances { get; }

        public GloveSensorDataProcessed(ProfileGlove profileGlove, int timecode, int gloveSize, float[] capacitancesRaw, GloveOrientation gloveOrientation)
        {
            ProfileGlove = profileGlove;
            Timecode = timecode;
            GloveSize = gloveSize;
            CapacitancesRaw = capacitancesRaw;
            // The list starts with the RAW stage, so Last() in Capacitances has an element before
            // any processing. The RAW entry holds the same array as CapacitancesRaw.
            ProcessedCapacitances = new List<ProcessedCapacitances>
                { new(CapacitancesProcess.RAW, capacitancesRaw) };
            GloveOrientation = gloveOrientation;
        }
        
        public ProfileGlove ProfileGlove { get; }

        public int Timecode { get; }
        
        public int GloveSize { get; }

        public float[] CapacitancesRaw { get; }

        public GloveOrientation GloveOrientation { get; }
        
        /// <summary>
        /// The result changes as stages are added: the same object gives raw values at first and
        /// normalised values after Normalize appends its stage.
        /// </summary>
        public float[] Capacitances => ProcessedCapacitances.Last().CapacitancesProcessed;

        public float[] GetProcess(CapacitancesProcess process)
        {
            // Searches newest first, so a stage added twice returns its later array. A stage never
            // added throws KeyNotFoundException.
            for (var i = ProcessedCapacitances.Count - 1; i >= 0; i--)
            {
                if (ProcessedCapacitances[i].Process == process)
                    return ProcessedCapacitances[i].CapacitancesProcessed;
            }

            throw new KeyNotFoundException(
                $"No processed capacitances found for process {process}"
            );
        }

        public void AddProcessedCapacitances(ProcessedCapacitances processedCapacitances)
        {
            ProcessedCapacitances.Add(processedCapacitances);
        }
    }

    /// <summary>
    /// Readonly guards only the two properties. The array is stored by reference, so writes to it
    /// are seen by every holder.
    /// </summary>
    public readonly struct ProcessedCapacitances
    {
        public CapacitancesProcess Process { get; }

        public float[] CapacitancesProcessed { get; }

        public ProcessedCapacitances(CapacitancesProcess process, float[] capacitancesProcessed)
        {
            Process = process;
            CapacitancesProcessed = capacitancesProcessed;
        }
    }

    /// <summary>
    ///     Tracks calibration status and min-max values for a sensor
    /// </summary>
    [Serializable]
    public class Calibration
    {
        public ProfileGlove ProfileGlove;
        public CalibrationStatus Status;
        public float Progress;
        public List<float[]> Capacitances;
        /// <summary>
        /// Null on a new Calibration and after StartCalibration resets it. The first
        /// AddCapacitances sizes it to that frame's sensor count.
        /// </summary>
        public Range[] SensorRanges;

        public Calibration(ProfileGlove profileGlove)
        {
            ProfileGlove = profileGlove;
            Status = CalibrationStatus.Uncalibrated;
            Progress = 0;
            Capacitances = new List<float[]>();
        }

        public void AddCapacitances(float[] capacitances)
        {
            Capacitances.Add(capacitances);
            // Example: a first frame [5, 8] sets the ranges to (5-5) and (8-8); a second frame [3,
            // 9] widens them to (3-5) and (8-9).
            if (SensorRanges == null)
            {
                SensorRanges = new Range[capacitances.Length];
                for (var i = 0; i < SensorRanges.Length; ++i)
                {
                    // Assigning through the array index changes the stored struct in place. A
                    // List<Range> indexer returns a copy, so the same assignment would not
                    // compile.
                    SensorRanges[i].Min = capacitances[i];
                    SensorRanges[i].Max = capacitances[i];
                }
            }
            else
            {
                // Every later frame must have the same sensor count as the first.
                if (SensorRanges.Length != capacitances.Length)
                    throw new Exception(
                        $"Expected {SensorRanges.Length} sensors but got {capacitances.Length}"
                    );

                for (var i = 0; i < SensorRanges.Length; ++i)
                {
                    SensorRanges[i].Min = Math.Min(SensorRanges[i].Min, capacitances[i]);
                    SensorRanges[i].Max = Math.Max(SensorRanges[i].Max, capacitances[i]);
                }
            }
        }

        public override string ToString()
        {
            // A new Calibration has no ranges yet and lists none.
            var ranges = (SensorRanges ?? Array.Empty<Range>()).Select((range, index) => $"[{index}]: {range}").ToList();
            var rangesStr = $"Ranges[\n{string.Join(",\n", ranges)}\n]";
            return $"Calibration({ProfileGlove}-{Status}-{Progress}-{rangesStr})";
        }
    }


    /// <summary>
    ///     Can be serialised using <see cref="JsonUtility.ToJson(object)" />.
    /// </summary>
    [Serializable]
    public struct Range
    {
        /// <summary>
        ///     lowest observed value for sensor in session
        /// </summary>
        public float Min;

        /// <summary>
        ///     highest observed value for sensor in session
        /// </summary>
        public float Max;

        public Range(float min, float max)
        {
            Min = min;
            Max = max;
        }

        public override string ToString()
        {
            return $"({Min}-{Max})";
        }
    }
}
