namespace CytaZo
{
    /// <summary>
    /// The number was refused; Message is a localization key shown under the field.
    /// </summary>
    public record NumberStatusError(string Message) : NumberStatus;

    /// <summary>
    /// The number was accepted.
    /// </summary>
    public record NumberStatusSuccess : NumberStatus;
}
