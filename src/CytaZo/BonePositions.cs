using UnityEngine;

namespace CytaZo
{
    /// <summary>
    /// The hand rig's bone local positions.
    /// </summary>
    public interface IBonePositions
    {
        Vector3 GetLocalPosition(Handedness handedness, Bone bone);
    }

    /// <summary>
    /// The hand rig is art the project does not have: every bone of either hand sits at a blank
    /// placeholder position until it does.
    /// </summary>
    public class BonePositions : IBonePositions
    {
        public Vector3 GetLocalPosition(Handedness handedness, Bone bone) => Vector3.zero;
    }
}
