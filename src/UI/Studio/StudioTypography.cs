/*
 * Holds the font sizes used across the studio UI and maps a requested size onto them, nudging it
 * upward. Sizes of 9 or less become 12, 10 becomes 13, 11 through 13 become 14, 14 becomes 16, and
 * larger sizes grow by one, so 20 becomes 21.
 */
using UnityEngine;

namespace ValheimAxiom.UI.Studio
{
    internal static class StudioTypography
    {
        public const int Caption = 12;
        public const int Body = 13;
        public const int BodyStrong = 14;
        public const int Button = 13;
        public const int Section = 12;
        public const int PanelTitle = 13;
        public const int Menu = 14;
        public const int Title = 16;
        public const int Brand = 18;

        public static int Normalize(int size)
        {
            if (size <= 8) return Caption;
            if (size <= 9) return Caption;
            if (size <= 10) return Body;
            if (size <= 11) return BodyStrong;
            if (size <= 12) return BodyStrong;
            if (size <= 13) return BodyStrong;
            if (size <= 14) return Title;
            return size + 1;
        }
    }
}
