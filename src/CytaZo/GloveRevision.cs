/*
 * Names the two glove revisions, REV_G and REALITY, as plain enum values.
 */
namespace CytaZo
{
    public enum GloveRevision
    {
        REV_G,
        REALITY
    }
}
