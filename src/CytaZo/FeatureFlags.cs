/*
 * Eight immutable on/off switches; single fields are changed by copying with a record
 * with-expression.
 */
namespace CytaZo
{
    public sealed record FeatureFlags(
        bool Internal,
        bool VmcStreaming,
        bool EarlyAccess,
        bool Pinch,
        bool PinkyTouch,
        bool ResetArticulationsOnCapture,
        bool FingerSplay,
        bool StudioGloveMode
    );
}
