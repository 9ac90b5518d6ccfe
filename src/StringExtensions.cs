/// <summary>
/// TargetPlatform returns its input unchanged. ToCapitalized upper-cases the first character,
/// lower-cases the rest and returns empty input as is.
/// </summary>
public static class StringExtensions
{
    public static string TargetPlatform(this string input)
    {
        return input;
    }

    /// <summary>
    /// Example: "LEFT" gives "Left".
    /// </summary>
    public static string ToCapitalized(this string input)
    {
        return input.Length == 0 ? input : char.ToUpper(input[0]) + input.Substring(1).ToLower();
    }
}
