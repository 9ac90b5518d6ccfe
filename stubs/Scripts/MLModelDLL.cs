// Stands for MLModelDLL, the glove maker's native model library (learns and predicts hand poses and
// finger animations from sensor frames): poses by nearest centroid, joystick axes and bone rotations
// regressed from the nearest captured frames; models in memory, saved and loaded as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace CytaZo
{
    public static class MLModelDLL
    {
        private const string IDLE_LABEL = "IDLE";

        /// <summary>The nearest captured frames a regression averages.</summary>
        private const int NEIGHBOURS = 3;

        /// <summary>A selected feature moves at least this share of the label's most moving sensor.</summary>
        private const float FEATURE_SHARE = 0.5f;

        public struct SelectedFeatures
        {
            /// <summary>Label -> the sensors that set its pose apart.</summary>
            public Dictionary<string, Features> LabelFeatures;
        }

        public struct Features
        {
            public int[] SensorIndices;
        }

        public struct Prediction
        {
            /// <summary>The label of the nearest pose; IDLE when nothing is nearer than idle.</summary>
            public string Label;

            /// <summary>Every pose label -> 0..1, how far the frame has gone from idle towards that pose.</summary>
            public Dictionary<string, float> Scalars;

            /// <summary>The joystick axes of the nearest joystick frames; zero without a joystick model.</summary>
            public Vector2 Axes;
        }

        /// <summary>Raised whenever models are learnt, forgotten, reset or loaded: whether any model exists.</summary>
        public static event Action<bool> ModelsChanged;

        private sealed class Model
        {
            public ModelId Id;
            public List<float[]> Frames;
            public List<float[]> Targets;

            private float[] _centroid;

            [JsonIgnore]
            public float[] Centroid => _centroid ??= Mean(Frames);
        }

        private static readonly List<Model> Models = new();

        public static ModelId[] GetModelList() => Models.Select(model => model.Id).ToArray();

        /// <summary>Learns a label from its frames and their regression targets; a label learnt again is replaced.</summary>
        public static void Learn(ModelId id, IReadOnlyList<float[]> frames, IReadOnlyList<float[]> targets = null)
        {
            Models.RemoveAll(model => model.Id == id);
            Models.Add(new Model { Id = id, Frames = frames.ToList(), Targets = targets?.ToList() });
            RaiseModelsChanged();
        }

        public static void Forget(ModelId id)
        {
            Models.RemoveAll(model => model.Id == id);
            RaiseModelsChanged();
        }

        /// <summary>Forgets every model of these types, of both hands; no types forgets every model.</summary>
        public static void Reset(params ModelId.Type[] types)
        {
            Models.RemoveAll(model => types.Length == 0 || types.Contains(model.Id.ModelType));
            RaiseModelsChanged();
        }

        public static void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(Models));
        }

        /// <summary>Replaces every model with those of the file.</summary>
        public static void Load(string path)
        {
            var models = JsonConvert.DeserializeObject<List<Model>>(File.ReadAllText(path));
            Models.Clear();
            Models.AddRange(models);
            RaiseModelsChanged();
        }

        /// <summary>The nearest of a hand's poses, leaving out the excluded; idle is the zero frame until learnt.</summary>
        public static Prediction PredictPose(Handedness handedness, float[] frame, ICollection<string> excludedLabels)
        {
            var poses = Models.Where(model => model.Id.Handedness == handedness &&
                                              model.Id.ModelType != ModelId.Type.ARTICULATION_BENDS &&
                                              !excludedLabels.Contains(model.Id.Label) &&
                                              model.Centroid.Length == frame.Length).ToList();
            var idle = poses.FirstOrDefault(model => model.Id.Label == IDLE_LABEL)?.Centroid ?? new float[frame.Length];

            var prediction = new Prediction { Label = IDLE_LABEL, Scalars = new Dictionary<string, float>() };
            var nearest = Distance(frame, idle);
            foreach (var pose in poses)
            {
                var distance = Distance(frame, pose.Centroid);
                if (distance < nearest)
                {
                    nearest = distance;
                    prediction.Label = pose.Id.Label;
                }
                if (pose.Id.Label != IDLE_LABEL)
                {
                    prediction.Scalars[pose.Id.Label] = Towards(frame, idle, pose.Centroid);
                }
            }

            var joystick = poses.FirstOrDefault(model => model.Id.ModelType == ModelId.Type.JOYSTICK && model.Targets != null);
            if (joystick != null)
            {
                var axes = Regress(joystick, frame);
                prediction.Axes = new Vector2(axes[0], axes[1]);
            }
            return prediction;
        }

        /// <summary>A model's targets for a frame, from its nearest captured frames; null when not learnt.</summary>
        public static float[] PredictTargets(ModelId id, float[] frame)
        {
            var model = Models.FirstOrDefault(x => x.Id == id && x.Targets != null && x.Centroid.Length == frame.Length);
            return model == null ? null : Regress(model, frame);
        }

        /// <summary>Per label, the sensors that set it apart from idle (IDLE: from the other poses; animations: the most moving).</summary>
        public static SelectedFeatures GetSelectedFeatures(Handedness handedness)
        {
            var models = Models.Where(model => model.Id.Handedness == handedness).ToList();
            var poses = models.Where(model => model.Id.ModelType != ModelId.Type.ARTICULATION_BENDS).ToList();
            var idle = poses.FirstOrDefault(model => model.Id.Label == IDLE_LABEL)?.Centroid;

            var labelFeatures = new Dictionary<string, Features>();
            foreach (var model in models)
            {
                float[] spread;
                if (model.Id.ModelType == ModelId.Type.ARTICULATION_BENDS)
                {
                    var mean = model.Centroid;
                    spread = mean.Select((_, i) => MathF.Sqrt(model.Frames.Average(f => (f[i] - mean[i]) * (f[i] - mean[i])))).ToArray();
                }
                else
                {
                    var others = poses.Where(x => x != model && x.Centroid.Length == model.Centroid.Length).Select(x => x.Centroid).ToList();
                    var reference = model.Id.Label == IDLE_LABEL
                        ? others.Count > 0 ? Mean(others) : new float[model.Centroid.Length]
                        : idle != null && idle.Length == model.Centroid.Length ? idle : new float[model.Centroid.Length];
                    spread = model.Centroid.Select((value, i) => MathF.Abs(value - reference[i])).ToArray();
                }
                var most = spread.Length == 0 ? 0 : spread.Max();
                labelFeatures[model.Id.Label] = new Features
                {
                    SensorIndices = Enumerable.Range(0, spread.Length).Where(i => most > 0 && spread[i] >= FEATURE_SHARE * most).ToArray()
                };
            }
            return new SelectedFeatures { LabelFeatures = labelFeatures };
        }

        private static void RaiseModelsChanged()
        {
            ModelsChanged?.Invoke(Models.Count > 0);
        }

        /// <summary>The inverse-distance weighted mean of the targets of the nearest captured frames.</summary>
        private static float[] Regress(Model model, float[] frame)
        {
            var nearest = model.Frames.Select((captured, i) => (distance: Distance(frame, captured), target: model.Targets[i]))
                               .OrderBy(x => x.distance)
                               .Take(NEIGHBOURS)
                               .ToList();
            var result = new float[nearest[0].target.Length];
            var totalWeight = 0f;
            foreach (var (distance, target) in nearest)
            {
                var weight = 1f / (distance + 1e-3f);
                totalWeight += weight;
                for (var i = 0; i < result.Length; i++)
                {
                    result[i] += target[i] * weight;
                }
            }
            for (var i = 0; i < result.Length; i++)
            {
                result[i] /= totalWeight;
            }
            return result;
        }

        /// <summary>The frame's projection on the line from idle to the pose: 0 at idle, 1 at the pose.</summary>
        private static float Towards(float[] frame, float[] idle, float[] pose)
        {
            float along = 0, length = 0;
            for (var i = 0; i < frame.Length; i++)
            {
                var direction = pose[i] - idle[i];
                along += (frame[i] - idle[i]) * direction;
                length += direction * direction;
            }
            return length == 0 ? 0 : Math.Clamp(along / length, 0f, 1f);
        }

        private static float Distance(float[] a, float[] b)
        {
            float sum = 0;
            for (var i = 0; i < a.Length; i++)
            {
                sum += (a[i] - b[i]) * (a[i] - b[i]);
            }
            return MathF.Sqrt(sum);
        }

        private static float[] Mean(IReadOnlyCollection<float[]> frames)
        {
            var mean = new float[frames.First().Length];
            foreach (var frame in frames)
            {
                for (var i = 0; i < mean.Length; i++)
                {
                    mean[i] += frame[i] / frames.Count;
                }
            }
            return mean;
        }
    }
}
