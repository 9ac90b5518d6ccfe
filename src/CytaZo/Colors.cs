/*
 * Theme colours with channels on a 0..1 scale; for example, Primary's red of 41/255 is about 0.16.
 */
using UnityEngine;

namespace CytaZo
{
    public static class Colors
    {
        public static readonly Color Primary = new(41f / 255f, 164f / 255f, 221f / 255f);
        public static readonly Color Secondary = new(245f / 255f, 166f / 255f, 35f / 255f);
        public static readonly Color Warning = new(1f, 196f / 255f, 0f);
        public static readonly Color Danger = new(222f / 255f, 53f / 255f, 53f / 255f);
    }
}
