using System;

namespace CytaZo
{
    public static class EnumUtils
    {
        /// <summary>
        /// Parses a name or a number, and is true only for a defined member: "7" parses as a
        /// number but gives false when no member has that value.
        /// </summary>
        public static bool TryParse<T>(string value, out T result) where T : struct, Enum
        {
            return Enum.TryParse(value, out result) && Enum.IsDefined(typeof(T), result);
        }
    }
}
