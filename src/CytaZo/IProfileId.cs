/*
 * Identifies a profile by a performer id and a hand.
 */
namespace CytaZo
{
    public interface IProfileId
    {
        int PerformerId { get; }
        Handedness Handedness { get; }
    }
}
