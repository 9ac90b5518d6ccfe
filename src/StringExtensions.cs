public static class StringExtensions
{
    /// <summary>
    /// Returns its input unchanged.
    /// </summary>
    public static string TargetPlatform(this string input)
    {
        return input;
    }
}
