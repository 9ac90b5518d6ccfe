// Stands for UnityEngine.UIElements' vector drawing: MeshGenerationContext and Painter2D. The
// painter keeps its settings and accepts paths but draws nothing.
namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }

    public enum LineJoin { Miter, Bevel, Round }

    public enum ArcDirection { Clockwise, CounterClockwise }

    public enum FillRule { NonZero, OddEven }

    public enum AngleUnit { Degree, Gradian, Radian, Turn }

    public struct Angle
    {
        public float value { get; set; }
        public AngleUnit unit { get; set; }

        public Angle(float value, AngleUnit unit = AngleUnit.Degree)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Angle Degrees(float value) => new Angle(value);

        public static Angle Radians(float value) => new Angle(value, AngleUnit.Radian);

        public static implicit operator Angle(float value) => new Angle(value);
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement visualElement)
        {
            this.visualElement = visualElement;
        }

        public VisualElement visualElement { get; }

        public Painter2D painter2D { get; } = new Painter2D();
    }

    public class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        public Color fillColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public float miterLimit { get; set; } = 10f;

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
    }
}
