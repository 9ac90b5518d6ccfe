namespace CytaZo
{
    /// <summary>
    /// One learnt label of one hand's model.
    /// </summary>
    public readonly record struct ModelId(Handedness Handedness, ModelId.Type ModelType, string Label)
    {
        public enum Type
        {
            /// <summary>
            /// Poses bound to buttons, recognised by the nearest captured pose.
            /// </summary>
            GESTURE,

            /// <summary>
            /// The joystick pose and the axes along its captured path.
            /// </summary>
            JOYSTICK,

            /// <summary>
            /// Finger animations: bone rotations from the sensors.
            /// </summary>
            ARTICULATION_BENDS
        }
    }
}
