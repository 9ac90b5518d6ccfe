using UnityEngine;

namespace CytaZo
{
    /// <summary>
    /// The paths the joystick pose is captured along: while it is captured, the target axes of each
    /// frame move along the path, and the model learns which hand goes with which axes.
    /// </summary>
    public static class JoystickTargetPath
    {
        public enum Type
        {
            /// <summary>
            /// From the centre up, then once round clockwise.
            /// </summary>
            CIRCLE,

            /// <summary>
            /// From the centre out and back: up, right, down, left.
            /// </summary>
            CROSS
        }

        private const float CIRCLE_OUTWARD_SHARE = 0.2f;

        private static readonly Vector2[] CrossDirections = { Vector2.up, Vector2.right, Vector2.down, Vector2.left };

        /// <summary>
        /// The target axes at a point of the capture, progress 0..1.
        /// </summary>
        public static Vector2 GetAxes(Type path, float progress)
        {
            progress = Mathf.Clamp(progress, 0f, 1f);
            switch (path)
            {
                case Type.CIRCLE:
                {
                    if (progress < CIRCLE_OUTWARD_SHARE)
                    {
                        return new Vector2(0, progress / CIRCLE_OUTWARD_SHARE);
                    }
                    var angle = (progress - CIRCLE_OUTWARD_SHARE) / (1 - CIRCLE_OUTWARD_SHARE) * 2 * Mathf.PI;
                    return new Vector2(System.MathF.Sin(angle), System.MathF.Cos(angle));
                }
                case Type.CROSS:
                {
                    // Eight legs: out and back for each direction.
                    var leg = Mathf.Min((int)(progress * 8), 7);
                    var along = progress * 8 - leg;
                    var magnitude = leg % 2 == 0 ? along : 1 - along;
                    var direction = CrossDirections[leg / 2];
                    return new Vector2(direction.x * magnitude, direction.y * magnitude);
                }
                default:
                    throw new System.ArgumentException($"Unexpected joystick path {path}");
            }
        }
    }
}
