namespace CytaZo
{
    /// <summary>
    /// The first-run windows, named by the step a window reports as finished.
    /// </summary>
    public enum MenuState
    {
        EULA,
        EARLY_ACCESS,
        ANALYTICS
    }
}
