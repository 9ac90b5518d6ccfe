// Stands for UnityEngine.UIElements' vector drawing: MeshGenerationContext and Painter2D. The
// painter keeps its settings and accepts paths but draws nothing.
namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }

    public struct Angle
    {
        public static implicit operator Angle(float value) => default;
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext() { }

        public Painter2D painter2D { get; } = new Painter2D();
    }

    public class Painter2D
    {
        public float lineWidth { get; set; }
        public Color strokeColor { get; set; }
        public LineCap lineCap { get; set; }

        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle) { }
        public void Stroke() { }
    }
}
