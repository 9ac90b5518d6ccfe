/*
 * Draws a progress ring. The Progress setter clamps its value and requests a repaint, and
 * OnGenerateVisualContent strokes an arc whose length is in proportion to the value.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace CytaZo
{
    /// <summary>
    /// A ring that fills clockwise from the top as Progress goes from 0 to 100.
    /// </summary>
    public class RadialProgress : VisualElement
    {
        private const float LINE_WIDTH = 4f;

        private float _progress;

        public float Progress
        {
            get => _progress;
            set
            {
                // For example, 150 is stored as 100 and -5 as 0.
                _progress = Mathf.Clamp(value, 0f, 100f);
                MarkDirtyRepaint();
            }
        }

        public RadialProgress()
        {
            AddToClassList("radial-progress");
            pickingMode = PickingMode.Ignore;
            style.width = Length.Percent(100);
            style.height = Length.Percent(100);
            generateVisualContent += OnGenerateVisualContent;
        }

        private void OnGenerateVisualContent(MeshGenerationContext mgc)
        {
            // At 0, nothing is drawn, so the element stays blank.
            if (_progress <= 0f)
            {
                return;
            }

            var painter = mgc.painter2D;
            painter.lineWidth = LINE_WIDTH;
            painter.lineCap = LineCap.Butt;
            painter.strokeColor = Colors.Primary;

            var rect = contentRect;
            var center = rect.center;
            // The radius is inset by half the line width so the stroke stays inside the rect. A
            // 100 by 80 rect gives 40 - 2 = 38.
            var radius = Mathf.Min(rect.width, rect.height) / 2f - LINE_WIDTH / 2f;
            painter.BeginPath();
            // Angles are in degrees, and -90 is the top. A progress of 25 ends at 0, a quarter
            // turn to the right.
            painter.Arc(center, radius, -90f, -90f + 360f * _progress / 100f);
            painter.Stroke();
        }
    }
}
