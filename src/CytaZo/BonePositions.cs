using System;
using System.Collections.Generic;
using System.Linq;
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
        private static readonly IReadOnlyDictionary<Bone, Vector3> Placeholders =
            Enum.GetValues(typeof(Bone)).Cast<Bone>().ToDictionary(bone => bone, _ => Vector3.zero);

        public Vector3 GetLocalPosition(Handedness handedness, Bone bone) => Placeholders[bone];
    }
}
