/*
 * Draws a thin horizontal line across a UI Toolkit element's full width by stroking a path in its
 * generateVisualContent callback, which Dispose detaches.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class HorizontalDivider : VisualElement, System.IDisposable
{
    private readonly int _lineWidth;
    private Color _color;

    public HorizontalDivider(int lineWidth = 2, float r = 41f / 255f, float g = 164f / 255f, float b = 221f / 255f, float a = 0.05f)
    {
        _lineWidth = lineWidth;
        _color = new Color(r, g, b, a);
        generateVisualContent += OnGenerateVisualContent;
    }

    public void Dispose()
    {
        generateVisualContent -= OnGenerateVisualContent;
    }

    public void OnGenerateVisualContent(MeshGenerationContext mgc)
    {
        var painter = mgc.painter2D;
        painter.lineCap = LineCap.Round;
        painter.strokeColor = _color;
        painter.lineWidth = _lineWidth;

        Vector2 start = new Vector2(0, 1);
        // Width is read at each repaint, so the line follows the current layout; y of 1 centres
        // the default 2-pixel stroke over the top two pixels.
        Vector2 end = new Vector2(this.layout.width, 1);

        painter.BeginPath();
        painter.MoveTo(start);
        painter.LineTo(end);
        painter.Stroke();
    }
}
