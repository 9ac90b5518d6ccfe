namespace CytaZo
{
    public static class Utils
    {
        public enum FONT_SIZE
        {
            SMALL,
            MEDIUM,
            LARGE
        }

        private static int s_tabIndex;

        /// <summary>
        /// Font sizes in pixels, matching the font-size-small/medium/large style classes.
        /// </summary>
        public static float GetFontSize(FONT_SIZE size)
        {
            return size switch
            {
                FONT_SIZE.SMALL => 12f,
                FONT_SIZE.MEDIUM => 16f,
                FONT_SIZE.LARGE => 22f,
                _ => 16f
            };
        }

        /// <summary>
        /// Each call returns the next tab index, so navigation follows creation order.
        /// </summary>
        public static int GetSequentialTabIndex()
        {
            return ++s_tabIndex;
        }
    }
}
