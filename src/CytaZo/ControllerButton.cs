namespace CytaZo
{
    /// <summary>
    /// The buttons a pose can be bound to: the single buttons first, then every combination key of
    /// ControllerButtonUtils.MultiButtonInputs. The label of a button in the model is its name.
    /// </summary>
    public enum ControllerButton
    {
        IDLE,
        GRIP,
        TRIGGER,
        BUTTON_1,
        BUTTON_2,
        MENU,
        JOYSTICK_AXES,
        PINCH,
        PINKY_TOUCH,

        GRIP_AND_TRIGGER,
        BUTTON_1_AND_BUTTON_2,
        GRIP_AND_BUTTON_1,
        GRIP_AND_BUTTON_2,
        GRIP_AND_BUTTON_1_AND_BUTTON_2,
        GRIP_AND_MENU,
        TRIGGER_AND_BUTTON_1,
        TRIGGER_AND_BUTTON_2,
        TRIGGER_AND_BUTTON_1_AND_BUTTON_2,
        TRIGGER_AND_MENU,
        GRIP_AND_TRIGGER_AND_BUTTON_1,
        GRIP_AND_TRIGGER_AND_BUTTON_2,
        GRIP_AND_TRIGGER_AND_BUTTON_1_AND_BUTTON_2,
        GRIP_AND_JOYSTICK_AXES,
        TRIGGER_AND_JOYSTICK_AXES,
        GRIP_AND_TRIGGER_AND_JOYSTICK_AXES
    }

    public enum PoseCaptureStatus
    {
        UNCAPTURED,
        CAPTURING,
        CAPTURED
    }

    public enum SelectedStatus
    {
        SELECTABLE,
        SELECTED,
        UNSELECTED
    }

    /// <summary>
    /// A button of one glove.
    /// </summary>
    public readonly record struct ProfileGloveButton(ProfileGlove Glove, ControllerButton Button)
    {
        public static ProfileGloveButton FromButton(ProfileGlove glove, ControllerButton button) => new(glove, button);
    }
}
