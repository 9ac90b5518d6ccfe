/*
 * Draws a live bar chart of one glove's capacitance sensors, with raw readings shown as thin white
 * tips over processed values drawn as full grey bars. Two subscriptions feed it: raw sensor data
 * from GloveManager goes to UpdateRaw, and model data frames paired with the latest selected
 * features go to UpdateProcessed. Both map values to pixel heights against a scale of 1.5 times
 * the calibration maximum, and a marker line sits at that maximum. Processed readings above the
 * maximum tint toward red, and sensors used by any active button are highlighted. Detaching
 * disposes both subscriptions.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using LogExtension;
using R3;
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class CapacitancesBarChart : VisualElement, IDisposable
    {
        private readonly CompositeDisposable _subscriptions;

        private VisualElement[] _rawBars;
        private VisualElement[] _processedBars;

        private readonly VisualElement _errorLine;

        /// <summary>
        /// The full chart height equals 1.5 times the calibration maximum, so the maximum sits two
        /// thirds of the way up.
        /// </summary>
        private readonly float _maxCapacitance = CalibrationManager.MaxNormalisedValue * 1.5f;
        /// <summary>
        /// The red tint reaches full strength this far below the chart's top value, not at the top
        /// itself.
        /// </summary>
        private readonly float _maxColorCapacitanceOffset = 250f;
        private Color _errorCapacitanceColor = Color.red;

        private readonly StyleColor[] _rawColors = { new(new Color(1, 1, 1)) };
        private readonly StyleColor[] _alternatingColors = { new(new Color(.6f, .6f, .6f)), new(new Color(.5f, .5f, .5f)) };

        public CapacitancesBarChart(ProfileGlove glove)
        {
            pickingMode = PickingMode.Ignore;

            // WithLatestFrom emits nothing until the selected features for this hand have produced
            // a value. After that it pairs each frame with the most recent one.
            _subscriptions = new CompositeDisposable
            {
                GloveManager.SensorDataByGlove.GetGloveStream(glove).Select(c => c.CapacitancesRaw).Subscribe(caps => { UpdateRaw(caps); }),
                MLModelManager.GloveDataFrames.GetGloveStream(glove)
                              .WithLatestFrom(MLModelManager.SelectedFeatures[glove.Handedness], (df, selectedFeatures) => (df, selectedFeatures))
                              .Subscribe(x => { UpdateProcessed(x.df, x.selectedFeatures); })
            };

            AddToClassList("bar-chart-box");

            _errorLine = new VisualElement();
            _errorLine.pickingMode = PickingMode.Ignore;

            _errorLine.AddToClassList("bar-chart-max-indicator");
            Add(_errorLine);

            RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
        }

        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            // Recomputed whenever layout changes, because resolvedStyle.height is only known after
            // layout. In a 300px chart the line sits 200px up.
            _errorLine.style.bottom = GetHeight(CalibrationManager.MaxNormalisedValue, resolvedStyle.height);
        }

        private VisualElement AddBars(int count, ref VisualElement[] bars, StyleColor[] colors)
        {
            var barContainer = ElementFactory.Create("direction-row");
            barContainer.pickingMode = PickingMode.Ignore;
            // Rebinds the caller's array through ref, so _rawBars or _processedBars now holds the
            // new bars.
            bars = new VisualElement[count];
            for (var i = 0; i < count; i++)
            {
                var bar = ElementFactory.Create("bar");
                bar.pickingMode = PickingMode.Ignore;
                bar.style.backgroundColor = colors[i % colors.Length];
                // Each bar takes an equal share of the row width; for example, 8 sensors give
                // 12.5% each.
                bar.style.width = new StyleLength(Length.Percent(1f / count * 100f));
                bars[i] = bar;
                barContainer.Add(bar);

                var label = new Label($"{i}") { pickingMode = PickingMode.Ignore };
                label.AddToClassList("bar-label");
                bar.Add(label);
            }

            barContainer.AddToClassList("bar-container");
            Add(barContainer);

            return barContainer;
        }

        public void UpdateProcessed(DataFrame df, MLModelDLL.SelectedFeatures selectedFeatures)
        {
            var capacitanceDisplayData = df.SensorData.Capacitances.Select((value, index) =>
            {
                var color = AlternatingColorByIndex(index);

                if (value > CalibrationManager.MaxNormalisedValue)
                {
                    // t is 0 at the calibration maximum and 1 at 250 below the chart's top value.
                    // Only the red channel moves, so the grey bar shifts toward red.
                    var t = Mathf.InverseLerp(CalibrationManager.MaxNormalisedValue, _maxCapacitance - _maxColorCapacitanceOffset, value);
                    color.r = Mathf.Lerp(color.r, _errorCapacitanceColor.r, t);
                }

                var sensorData = new CapacitanceDisplayData
                {
                    Value = value,
                    Color = color
                };

                // Any scalar button that is pressed or partly pulled marks the sensors used by its
                // label's selected features. A match replaces the color with Colors.Secondary,
                // which overrides the red tint.
                foreach (var label in ControllerInputState.ScalarButtons.Where(button =>
                                                                               {
                                                                                   var state = df.Controller.GetButtonState(button);
                                                                                   return state.IsPressed || state.Scalar > 0;
                                                                               }).Select(button => button.ToString()))
                {
                    // Labels with no features entry, or whose features don't use this sensor
                    // index, leave the color unchanged.
                    if (selectedFeatures.LabelFeatures == null || !selectedFeatures.LabelFeatures.ContainsKey(label) ||
                        !selectedFeatures.LabelFeatures[label].SensorIndices.Contains(index))
                    {
                        continue;
                    }

                    sensorData.Color = Colors.Secondary;
                }

                return sensorData;
            }).ToArray();

            // The first frame, or a frame with a different sensor count, only builds bars and
            // draws nothing. Values are applied from the next frame with a matching count.
            if (_processedBars == null || _processedBars.Length != capacitanceDisplayData.Length)
            {
                AddBars(capacitanceDisplayData.Length, ref _processedBars, _alternatingColors).AddToClassList("processed-bars");
            }
            else
            {
                UpdateBars(ref _processedBars, capacitanceDisplayData, resolvedStyle.height, BarType.FULL);
            }
        }

        public void UpdateRaw(float[] rawCaps)
        {
            // With a single entry in _rawColors, every raw tip is white.
            var capacitanceDisplayData = rawCaps.Select((x, i) => new CapacitanceDisplayData
            {
                Value = x,
                Color = _rawColors[i % _rawColors.Length].value
            }).ToArray();

            if (_rawBars == null || _rawBars.Length != rawCaps.Length)
            {
                AddBars(rawCaps.Length, ref _rawBars, _rawColors).AddToClassList("raw-bars");
            }
            else
            {
                // Raw values are drawn as TIP markers placed by height.
                UpdateBars(ref _rawBars, capacitanceDisplayData, resolvedStyle.height, BarType.TIP);
            }
        }

        private enum BarType
        {
            FULL,
            TIP
        }

        private void UpdateBars(ref VisualElement[] bars, CapacitanceDisplayData[] capacitances, float maxBarHeight, BarType barType)
        {
            for (var i = 0; i < capacitances.Length; i++)
            {
                var height = GetHeight(capacitances[i].Value, maxBarHeight);

                bars[i].style.backgroundColor = capacitances[i].Color;

                switch (barType)
                {
                    case BarType.FULL:
                        bars[i].style.height = height;
                        break;
                    // A tip is a fixed 5px strip lifted off the bottom by the value's height,
                    // unlike FULL bars, which grow from the bottom.
                    case BarType.TIP:
                        bars[i].style.bottom = height;
                        bars[i].style.height = 5;
                        break;
                    default:
                        throw new ArgumentException($"Unexpected BarType {barType}");
                }
            }
        }

        private float GetHeight(float capacitance, float maxBarHeight)
        {
            // Clamped to the chart height, so values above 1.5 times the maximum pin to the top.
            return Mathf.Min(capacitance / _maxCapacitance * maxBarHeight, maxBarHeight);
        }

        private Color AlternatingColorByIndex(int index)
        {
            return _alternatingColors[index % _alternatingColors.Length].value;
        }

        private void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            Dispose();
        }

        public void Dispose()
        {
            _subscriptions?.Dispose();

            UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);

            GC.SuppressFinalize(this);
        }

        private struct CapacitanceDisplayData
        {
            public float Value;
            public Color Color;
        }
    }
}
